/*
 * Calibrates a constant spread for every non-cash asset so that its discounted base-scenario
 * cashflows match its market value. It then replays one pool's asset, hedge and liability
 * cashflows date by date under a chosen scenario, to test whether a starting asset amount funds
 * them. The constructor must finish calibration first, because Price reads each asset's stored
 * spread. On each date, Trial accrues cash interest, collects asset receipts after credit
 * haircuts, settles hedges and collateral, and pays net liability outgo. It then sells assets to
 * cover any shortfall and, under the glidepath setting, rebalances. Projected flows and prices are
 * cached in dictionaries that every call on the instance shares.
 */
using System.Globalization;

namespace MimeNo.Engine.Bermuda.SbaV1;

public sealed class SharedProjectionKernel
{
    private readonly SbaInput _input;
    private readonly CancellationToken _cancellationToken;
    private readonly BermudaSbaCurveProvider _curves;
    private readonly BermudaSbaFxProvider _fx;
    private readonly BermudaSbaCreditPolicy _credit;
    private readonly BermudaSbaTradingPolicy _trading;
    /// <summary>
    /// Calibrated spread per asset id, filled only for non-cash assets by the constructor. Price
    /// throws KeyNotFoundException for an id missing here.
    /// </summary>
    private readonly Dictionary<string, double> _spreads = new();
    /// <summary>
    /// Price cache keyed without the year fraction, which callers always derive from the date. The
    /// same key therefore always means the same valuation point.
    /// </summary>
    private readonly Dictionary<(string Asset, string Scenario, string Date, string Reporting), double> _prices = new();
    /// <summary>
    /// Projected-flow cache per asset and scenario, shared by calibration, Trial, Price and
    /// ProjectedFlows. Once filled, later changes to an asset's cashflows are not seen for that
    /// key.
    /// </summary>
    private readonly Dictionary<(string Asset, string Scenario), IReadOnlyList<SbaCashflow>> _flows = new();
    /// <summary>
    /// One entry per calibrated asset, in input order, holding the spread found and the pricing
    /// residual left at that spread.
    /// </summary>
    public List<SbaAssetCalibration> Calibration { get; } = new();

    public SharedProjectionKernel(SbaInput input, BermudaSbaCurveProvider curves, CancellationToken cancellationToken = default)
    {
        _cancellationToken = cancellationToken;
        // Checked before any work, so an already cancelled token stops construction before the
        // providers are built.
        _cancellationToken.ThrowIfCancellationRequested();
        _input = input;
        _curves = curves;
        _fx = new(input);
        _credit = new(input);
        _trading = new(input.Settings.SaleCostBp);
        foreach (var asset in input.Assets.Where(a => a.Kind != "Cash"))
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var flows = Flows(asset, "SBA_Base");
            // Present value at spread z: each flow is discounted continuously at ln(1 + zero rate)
            // + z over its year fraction. For example, 100 due in one year at a 5% zero rate with
            // z = 0 gives 100 / 1.05 ≈ 95.24. Each extra unit of z scales this by e^-z.
            double LowTarget(double z) => flows.Sum(cf => cf.Amount * Math.Exp(-(Math.Log(1 + curves.Zero(asset.Currency, Years(input.ValuationDate, cf.Date))) + z) * Years(input.ValuationDate, cf.Date)));
            // With positive flows, value falls as the spread rises. The bracket grows by doubling,
            // to at most ±16, until lo prices at or above market value and hi prices at or below
            // it.
            double lo = -1, hi = 1;
            while (LowTarget(lo) < asset.MarketValue && lo > -16) lo *= 2;
            while (LowTarget(hi) > asset.MarketValue && hi < 16) hi *= 2;
            // If doubling hits the ±16 limit without enclosing the market value, no root lies in
            // range and calibration stops for the whole input.
            if (!(LowTarget(lo) >= asset.MarketValue && asset.MarketValue >= LowTarget(hi)))
                throw new ArgumentException($"Asset price cannot be bracketed from its SBA_Base projected cashflows: {asset.Id}");
            // Bisection keeps the root between lo and hi. A price above market means the spread is
            // still too low, so lo moves up. 160 halvings shrink even the widest bracket below
            // double precision.
            for (int iteration = 0; iteration < 160; iteration++)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                double mid = (lo + hi) / 2;
                if (LowTarget(mid) > asset.MarketValue) lo = mid; else hi = mid;
            }
            double z = (lo + hi) / 2;
            double residual = LowTarget(z) - asset.MarketValue;
            // Accepts an absolute error of 1e-3 or a relative error of 1e-10 of market value,
            // whichever is larger. A NaN or infinite residual also stops calibration.
            if (!double.IsFinite(residual) || Math.Abs(residual) > Math.Max(1e-3, asset.MarketValue * 1e-10)) throw new ArithmeticException($"Asset price residual: {asset.Id}");
            _spreads[asset.Id] = z;
            Calibration.Add(new(asset.Id, z, residual));
        }
    }

    public double FxRate(string currency, string reportingCurrency, string scenario, double year) => _fx.Rate(currency, reportingCurrency, scenario, year);

    /// <summary>
    /// A holding bought at one time. Units is recomputed each date as OriginalUnits times the
    /// credit survival factor for the lot's age. Sell scales both values, so later recomputation
    /// keeps a sale's effect.
    /// </summary>
    sealed class AssetLot(double originalUnits, double purchaseYear)
    {
        public double OriginalUnits { get; set; } = originalUnits;
        public double Units { get; set; } = originalUnits;
        public double PurchaseYear { get; } = purchaseYear;
    }

    /// <summary>
    /// Per-asset snapshot taken on each ledger date, used only to fill the audit asset rows. The
    /// percentages are averages weighted by the lots' original units.
    /// </summary>
    sealed record CreditAudit(
        double OpeningUnits,
        double UnitsLost,
        double BaseDefaultPct,
        double BaseDowngradePct,
        double AdditionalDefaultPct,
        double AdditionalDowngradePct,
        double EffectivePct,
        double CumulativeHaircutPct,
        double ReceiptBefore,
        double ReceiptAfter,
        double DefaultHaircut,
        double DowngradeHaircut,
        double AdditionalHaircut,
        double FxRate);

    /// <summary>
    /// Counts calendar days and divides by 365.25, so 2024-01-01 to 2025-01-01 (366 days) gives
    /// about 1.0021. A negative result means end precedes start.
    /// </summary>
    internal static double Years(string start, string end) => (Parse(end).DayNumber - Parse(start).DayNumber) / 365.25;
    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form. Any other text makes ParseExact throw
    /// FormatException.
    /// </summary>
    internal static DateOnly Parse(string date) => DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    public SbaTrial Trial(SbaPool pool, string scenario, double initial, bool audit)
    {
        _cancellationToken.ThrowIfCancellationRequested();
        // assetValue0 is the pool's total market value at valuation-date FX. Dividing by it scales
        // cash and every holding so the starting portfolio is worth `initial`. For example, assets
        // worth 1000 with initial 800 start at 0.8 units each.
        var assets = _input.Assets.Where(a => a.Pool == pool.Id).ToArray();
        // Funding sales later walk this order, so the assets whose final flow comes first are sold
        // first, with ties broken by id. The date strings are ISO, so ordinal order is calendar
        // order.
        var investments = assets.Where(a => a.Kind != "Cash").OrderBy(a => { var all = Flows(a, scenario); return all[all.Count - 1].Date; }, StringComparer.Ordinal).ThenBy(a => a.Id, StringComparer.Ordinal).ToArray();
        double currentARate(SbaAsset a) => _fx.Rate(a.Currency, pool.Currency, scenario, 0);
        double assetValue0 = assets.Sum(a => a.MarketValue * currentARate(a));
        // Only this exact reinvestment setting enables the rebalance schedule, the pre-trade
        // bucket snapshot and the allocation audit rows.
        var existingCash = _input.Settings.Reinvestment == "BRATEDOR glidepath";
        double cash = assets.Where(a => a.Kind == "Cash").Sum(a => a.MarketValue * currentARate(a)) * initial / assetValue0;
        var lots = investments.ToDictionary(a => a.Id, _ => new List<AssetLot>(), StringComparer.Ordinal);
        // One unit stands for the whole input position, because each lot's receipt is its units
        // times the asset's projected amount on the date.
        foreach (var a in investments) lots[a.Id].Add(new(initial / assetValue0, 0));
        // Liability cashflows of this pool, grouped by payment date, each kept with its owning
        // liability so its currency can be read.
        var assetEvents = _input.Liabilities
            .Where(l => l.Pool == pool.Id)
            .SelectMany(l => l.Cashflows.Select(cf => (Liability: l, Flow: cf)))
            .GroupBy(x => x.Flow.Date, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        // Hedge events of this pool for this scenario, where "*" marks an event that applies to
        // every scenario.
        var eventsByDate = _input.Hedges
            .Where(h => h.Pool == pool.Id && (h.Scenario == "*" || h.Scenario == scenario))
            .GroupBy(h => h.Date, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        var dates = assetEvents.Keys
            .Concat(eventsByDate.Keys)
            .Concat(investments.SelectMany(a => Flows(a, scenario).Select(cf => cf.Date)))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The rebalancing clock is an ordinary actuarial event stream. Keep it
        // separate from market cash-flow dates so disabling or lengthening the
        // rebalance does not alter liability, derivative or asset-cash events.
        var rebalanceDates = new HashSet<string>(StringComparer.Ordinal);
        // Rebalance dates exist only under the BRATEDOR glidepath setting. They start one period after
        // valuation and stop at the last event date.
        if (existingCash && dates.Length > 0)
        {
            var first = Parse(_input.ValuationDate);
            // The last date of any asset, liability or hedge event bounds the rebalance schedule.
            var last = dates.Select(Parse).Max();
            for (int step = 1; ; step++)
            {
                // Each date is measured from the valuation date rather than the previous schedule
                // date, so month-end clamping by AddMonths does not accumulate. The checked
                // multiplication throws OverflowException instead of wrapping.
                var scheduled = first.AddMonths(checked(step * _input.Settings.RebalanceFrequencyMonths));
                if (scheduled > last) break;
                rebalanceDates.Add(scheduled.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }
        // The merged timeline is sorted ordinally, which matches calendar order for yyyy-MM-dd
        // strings.
        var timeline = dates.Concat(rebalanceDates).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        string previous = _input.ValuationDate;
        // restricted is the running collateral and margin posted. minimumCash records the lowest
        // ending cash seen, starting from the opening cash.
        double restricted = 0, minimumCash = cash;
        var rows = new List<SbaLedgerRow>();
        // Latest collateral and initial-margin balance per hedge id, with the trade's currency. It
        // carries across dates so each event books only the change.
        var cumulative = new Dictionary<string, (double Collateral, double InitialMargin, string Currency)>(StringComparer.Ordinal);
        var assetRows = new List<SbaAssetProjectionRow>();
        var allocationRows = new List<SbaAllocationProjectionRow>();
        foreach (var date in timeline)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            // dt is the length of the period since the previous date, t is the time from valuation
            // to this date, and df is the time from valuation to the period start.
            double dt = Years(previous, date), t = Years(_input.ValuationDate, date), df = Years(_input.ValuationDate, previous);
            var row = new SbaLedgerRow { Date = date, OpeningCash = cash };
            var creditAudits = new Dictionary<string, CreditAudit>(StringComparer.Ordinal);
            // Without audit these dictionaries stay empty, and every write or read of them is
            // guarded by the audit flag.
            var fundingSales = audit ? investments.ToDictionary(a => a.Id, _ => 0.0, StringComparer.Ordinal) : new Dictionary<string, double>(StringComparer.Ordinal);
            var rebalanceSales = audit ? investments.ToDictionary(a => a.Id, _ => 0.0, StringComparer.Ordinal) : new Dictionary<string, double>(StringComparer.Ordinal);
            var purchases = audit ? investments.ToDictionary(a => a.Id, _ => 0.0, StringComparer.Ordinal) : new Dictionary<string, double>(StringComparer.Ordinal);
            // Cash compounds for dt at the scenario rate for the period starting at df. For
            // example, 100 at 4% for 0.5 years earns 100 × (1.04^0.5 − 1) ≈ 1.98.
            row.CashInterest = cash * (Math.Pow(1 + _curves.Rate(pool.Currency, scenario, df, dt), dt) - 1);
            cash += row.CashInterest;

            foreach (var a in investments)
            {
                double fx = _fx.Rate(a.Currency, pool.Currency, scenario, t);
                // Total projected amount per unit due on exactly this date, or zero if none is
                // due.
                double cashflowFactor = Flows(a, scenario).Where(cf => cf.Date == date).Sum(cf => cf.Amount);
                double openingUnits = TotalUnits(lots[a.Id]);
                double unitsLost = 0;
                double unhaircutted = 0, haircutted = 0;
                double defaultCost = 0, downgradeCost = 0, extraCost = 0;
                double baseDefaultWeighted = 0, baseDowngradeWeighted = 0, additionalDefaultWeighted = 0, additionalDowngradeWeighted = 0, effectiveWeighted = 0, cumulativeWeighted = 0, originalWeight = 0;
                foreach (var lot in lots[a.Id])
                {
                    // Lots held from the start have purchase year 0. Lots bought in a rebalance
                    // age from their own purchase time, so their credit curve starts again.
                    double age = Math.Max(0, t - lot.PurchaseYear);
                    var cap = _credit.Point(a, age);
                    double before = lot.Units;
                    // Survival always applies to the original units, not to the current ones, so
                    // repeated dates do not compound the haircut. For example, 2 original units at
                    // survival 0.97 hold 1.94 units.
                    lot.Units = lot.OriginalUnits * cap.SurvivalFactor;
                    double lost = Math.Max(0, before - lot.Units);
                    unitsLost += lost;
                    double beforeCash = lot.OriginalUnits * cashflowFactor * fx;
                    double afterCash = lot.Units * cashflowFactor * fx;
                    // The receipt lost to credit is the gap between paying on original units and
                    // paying on surviving units.
                    double loss = beforeCash - afterCash;
                    // The loss is split by each cost's share of the four percentages. The two
                    // additional costs are reported together. When all four are zero, nothing is
                    // split.
                    double creditCostBase = cap.BaseDefaultCostPct + cap.BaseDowngradeCostPct + cap.AdditionalDefaultCostPct + cap.AdditionalDowngradeCostPct;
                    if (creditCostBase > 0)
                    {
                        defaultCost += loss * cap.BaseDefaultCostPct / creditCostBase;
                        downgradeCost += loss * cap.BaseDowngradeCostPct / creditCostBase;
                        extraCost += loss * (cap.AdditionalDefaultCostPct + cap.AdditionalDowngradeCostPct) / creditCostBase;
                    }
                    unhaircutted += beforeCash; haircutted += afterCash;
                    // Negative original units are weighted as zero, so the averaged percentages
                    // cannot flip sign.
                    double weight = Math.Max(0, lot.OriginalUnits); originalWeight += weight;
                    baseDefaultWeighted += weight * cap.BaseDefaultCostPct;
                    baseDowngradeWeighted += weight * cap.BaseDowngradeCostPct;
                    additionalDefaultWeighted += weight * cap.AdditionalDefaultCostPct;
                    additionalDowngradeWeighted += weight * cap.AdditionalDowngradeCostPct;
                    effectiveWeighted += weight * cap.EffectiveAnnualCostPct;
                    cumulativeWeighted += weight * cap.CumulativeHaircutPct;
                }
                row.CreditUnitsLost += unitsLost;
                row.AssetReceiptsBeforeCreditCost += unhaircutted;
                row.AssetReceipts += haircutted;
                row.DefaultCostCashflowHaircut += defaultCost;
                row.DowngradeCostCashflowHaircut += downgradeCost;
                row.AdditionalCreditCostCashflowHaircut += extraCost;
                creditAudits[a.Id] = new(
                    openingUnits,
                    unitsLost,
                    originalWeight == 0 ? 0 : baseDefaultWeighted / originalWeight,
                    originalWeight == 0 ? 0 : baseDowngradeWeighted / originalWeight,
                    originalWeight == 0 ? 0 : additionalDefaultWeighted / originalWeight,
                    originalWeight == 0 ? 0 : additionalDowngradeWeighted / originalWeight,
                    originalWeight == 0 ? 0 : effectiveWeighted / originalWeight,
                    originalWeight == 0 ? 0 : cumulativeWeighted / originalWeight,
                    unhaircutted,
                    haircutted,
                    defaultCost,
                    downgradeCost,
                    extraCost,
                    fx);

                var flows = Flows(a, scenario);
                // On the asset's final flow date every lot is removed, so the matured asset holds
                // no units and gets no price in later sales or rebalances.
                if (flows[flows.Count - 1].Date == date) lots[a.Id].Clear();
            }
            cash += row.AssetReceipts;

            foreach (var hedge in eventsByDate.GetValueOrDefault(date) ?? Array.Empty<SbaHedgeEvent>())
            {
                double fx = _fx.Rate(hedge.Currency, pool.Currency, scenario, t);
                row.HedgeSettlement += hedge.Settlement * fx;
                row.HedgeFee += hedge.Fee * fx;
                row.CounterpartyDefaultLoss += hedge.CounterpartyDefaultLoss * fx;
                // A hedge's first event starts from zero balances in its own currency, so the
                // currency check below passes.
                var previousBalance = cumulative.GetValueOrDefault(hedge.Id, (0, 0, hedge.Currency));
                double oldCollateral = previousBalance.Collateral, oldMargin = previousBalance.InitialMargin;
                if (!previousBalance.Currency.Equals(hedge.Currency, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException($"A derivative projection changes currency within one trade: {hedge.Id}");
                // A missing balance on an event keeps the previous one, so that event books no
                // change for it.
                double newCollateral = hedge.CollateralBalance.GetValueOrDefault(oldCollateral);
                double newMargin = hedge.InitialMarginBalance.GetValueOrDefault(oldMargin);
                // Collateral and margin increases are converted at this date's FX. They move cash
                // into the restricted total and out of free cash.
                row.CollateralChange += (newCollateral - oldCollateral + (newMargin - oldMargin)) * fx;
                cumulative[hedge.Id] = (newCollateral, newMargin, hedge.Currency);
            }
            restricted += row.CollateralChange; row.RestrictedCollateral = restricted;

            foreach (var liability in assetEvents.GetValueOrDefault(date) ?? Array.Empty<(SbaLiability Liability, SbaCashflow Flow)>())
            {
                double fx = _fx.Rate(liability.Liability.Currency, pool.Currency, scenario, t);
                row.LiabilityBenefits += liability.Flow.Benefits * fx; row.LiabilityPremiums += liability.Flow.Premiums * fx; row.LiabilityExpenses += liability.Flow.Expenses * fx;
                row.LiabilityReinsuranceIn += liability.Flow.ReinsuranceIn * fx; row.LiabilityReinsuranceOut += liability.Flow.ReinsuranceOut * fx;
            }
            // Net outgo counts benefits, expenses and outgoing reinsurance as payments, and
            // premiums and incoming reinsurance as receipts.
            row.LiabilityNetOutgo = row.LiabilityBenefits - row.LiabilityPremiums + row.LiabilityExpenses - row.LiabilityReinsuranceIn + row.LiabilityReinsuranceOut;
            cash += row.HedgeSettlement - row.HedgeFee - row.CounterpartyDefaultLoss - row.CollateralChange - row.LiabilityNetOutgo;

            // A shortfall is covered by selling sellable assets in final-flow-date order until
            // cash is back within a 1e-7 tolerance or no sellable units remain.
            if (cash < 0)
            {
                foreach (var a in investments.Where(a => a.Sellable))
                {
                    double units = TotalUnits(lots[a.Id]);
                    if (units <= 0) continue;
                    double p = Price(a, pool.Currency, scenario, date, t);
                    if (p <= 0) continue;
                    // Units are chosen so that proceeds after sale costs exactly cover the
                    // deficit, up to the units held. For example, cash −97 with a 3% cost and
                    // price 10 gives 10 units: proceeds 100 and net 97.
                    double u = Math.Min(units, -cash / ((1 - _trading.CostRate) * p));
                    double proceeds = u * p;
                    Sell(lots[a.Id], u); row.GrossAssetSales += proceeds; row.FundingGrossAssetSales += proceeds; row.SaleCosts += proceeds * _trading.CostRate; cash += proceeds * (1 - _trading.CostRate);
                    if (audit && u > 0) { row.Sales.Add(new(a.Id, u, proceeds, "Funding")); fundingSales[a.Id] += u; }
                    if (cash >= -1e-7) break;
                }
            }
            // Any shortfall left after funding sales blocks rebalancing on this date.
            bool mtm = cash < -1e-7;

            // Bucket values are taken after funding sales but before the rebalance, for the
            // allocation audit.
            var beforeTrade = audit && existingCash ? ValuesByBucket(investments, lots, cash, pool.Currency, scenario, date, t) : new Dictionary<string, double>(StringComparer.Ordinal);
            if (!mtm && existingCash && rebalanceDates.Contains(date)) Rebalance(pool, scenario, date, t, investments, lots, ref cash, row, audit, rebalanceSales, purchases);
            // The 1e-7 tolerance matches the funding-sale stop, so leftover rounding does not
            // count as a failure.
            minimumCash = Math.Min(minimumCash, cash); row.EndingCash = cash; row.FundingFailure = cash < -1e-7;
            if (!double.IsFinite(cash) || !double.IsFinite(restricted)) throw new ArithmeticException("Non-finite funding ledger balance.");
            if (audit)
            {
                rows.Add(row);
                foreach (var a in investments)
                {
                    // Closing market value uses the price of flows after this date, converted to
                    // pool currency.
                    double price = Price(a, pool.Currency, scenario, date, t);
                    var credit = creditAudits[a.Id];
                    assetRows.Add(new()
                    {
                        Date = date,
                        AssetId = a.Id,
                        Currency = a.Currency,
                        Bucket = a.AllocationBucket,
                        Kind = a.Kind,
                        CreditCostTable = a.CreditCostTable,
                        CreditRating = a.CreditRating,
                        FxRate = credit.FxRate,
                        OpeningUnits = credit.OpeningUnits,
                        CreditUnitsLost = credit.UnitsLost,
                        OfficialDefaultCostPct = credit.BaseDefaultPct,
                        OfficialDowngradeCostPct = credit.BaseDowngradePct,
                        AdditionalDefaultCostPct = credit.AdditionalDefaultPct,
                        AdditionalDowngradeCostPct = credit.AdditionalDowngradePct,
                        EffectiveAnnualCreditCostPct = credit.EffectivePct,
                        CumulativeCreditHaircutPct = credit.CumulativeHaircutPct,
                        ContractualReceiptBeforeCreditCost = credit.ReceiptBefore,
                        ContractualReceipt = credit.ReceiptAfter,
                        DefaultCostCashflowHaircut = credit.DefaultHaircut,
                        DowngradeCostCashflowHaircut = credit.DowngradeHaircut,
                        AdditionalCreditCostCashflowHaircut = credit.AdditionalHaircut,
                        FundingUnitsSold = fundingSales[a.Id],
                        RebalanceUnitsSold = rebalanceSales[a.Id],
                        UnitsPurchased = purchases[a.Id],
                        ClosingUnits = TotalUnits(lots[a.Id]),
                        ModelPrice = price,
                        ClosingMarketValue = TotalUnits(lots[a.Id]) * price
                    });
                }
                if (existingCash)
                {
                    // Target weights interpolated at t. Buckets from the targets and from both
                    // snapshots are all reported, so a bucket with a target but no holdings still
                    // gets a row.
                    var targetAges = TargetWeights(pool.Id, t);
                    var after = ValuesByBucket(investments, lots, cash, pool.Currency, scenario, date, t);
                    double beforeTotal = beforeTrade.Values.Sum(), tradeTotal = after.Values.Sum();
                    foreach (var bucket in targetAges.Keys.Union(beforeTrade.Keys).Union(after.Keys).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        // Only rebalance sales are attributed to buckets here. Funding sales are
                        // already reflected in the pre-trade snapshot.
                        double gross = row.Sales.Where(s => s.Purpose == "Rebalance" && investments.First(a => a.Id == s.AssetId).AllocationBucket == bucket).Sum(s => s.GrossProceeds);
                        double add = investments.Where(a => a.AllocationBucket == bucket).Sum(a => purchases[a.Id] * Price(a, pool.Currency, scenario, date, t));
                        double age = targetAges.GetValueOrDefault(bucket);
                        allocationRows.Add(new()
                        {
                            Date = date,
                            Bucket = bucket,
                            TargetWeight = age,
                            PreTradeValue = beforeTrade.GetValueOrDefault(bucket),
                            PreTradeWeight = beforeTotal == 0 ? 0 : beforeTrade.GetValueOrDefault(bucket) / beforeTotal,
                            GrossSales = gross,
                            Purchases = add,
                            PostTradeValue = after.GetValueOrDefault(bucket),
                            PostTradeWeight = tradeTotal == 0 ? 0 : after.GetValueOrDefault(bucket) / tradeTotal,
                            UnavailableTargetValue = bucket == "Cash" || investments.Any(a => a.AllocationBucket == bucket && Price(a, pool.Currency, scenario, date, t) > 0) ? 0 : age * tradeTotal
                        });
                    }
                }
            }
            // On failure the trial stops at this date. It returns the unmet shortfall as a
            // positive amount and the rows gathered so far, including this one when auditing.
            if (row.FundingFailure) return new(false, cash, restricted, minimumCash, date, -cash, rows)
            {
                AssetTrajectory = assetRows,
                AllocationTrajectory = allocationRows
            };
            // Only a deficit within the 1e-7 tolerance reaches this point, and it is carried
            // forward as zero.
            if (cash < 0) cash = 0;
            previous = date;
        }
        return new(true, cash, restricted, minimumCash, null, 0, rows)
        {
            AssetTrajectory = assetRows,
            AllocationTrajectory = allocationRows
        };
    }

    /// <summary>
    /// Uses the scenario's own flows, or the "*" and empty-scenario flows when the scenario has
    /// none. Both sets are date-sorted and passed through floating-coupon projection before
    /// caching.
    /// </summary>
    IReadOnlyList<SbaCashflow> Flows(SbaAsset asset, string scenario)
    {
        var key = (asset.Id, scenario);
        if (_flows.TryGetValue(key, out var cached)) return cached;
        IReadOnlyList<SbaCashflow> flows = asset.Cashflows.Where(cf => cf.Scenario == scenario).OrderBy(cf => cf.Date, StringComparer.Ordinal).ToArray(); if (flows.Count == 0) flows = asset.Cashflows.Where(cf => cf.Scenario is "*" or "").OrderBy(cf => cf.Date, StringComparer.Ordinal).ToArray();
        flows = SbaFloatingCoupons.Project(_input.ValuationDate, _curves, asset, scenario, flows);
        _flows[key] = flows; return flows;
    }

    internal IReadOnlyList<SbaCashflow> ProjectedFlows(SbaAsset asset, string scenario) => Flows(asset, scenario);
    internal double CalibratedSpread(string assetId) => _spreads[assetId];
    /// <summary>
    /// Recomputes the calibration present value at a given spread without a kernel or cache. It
    /// uses the same SBA_Base selection and discounting as the constructor, so passing the
    /// calibrated spread reproduces the market value within the residual.
    /// </summary>
    internal static double ValueAtSpread(
        SbaInput input,
        BermudaSbaCurveProvider curves,
        SbaAsset asset,
        double spread)
    {
        var flows = asset.Cashflows.Where(cf => cf.Scenario == "SBA_Base").OrderBy(cf => cf.Date, StringComparer.Ordinal).ToArray();
        IReadOnlyList<SbaCashflow> selected = flows.Length == 0
            ? asset.Cashflows.Where(cf => cf.Scenario == "*" || cf.Scenario == "").OrderBy(cf => cf.Date, StringComparer.Ordinal).ToArray()
            : flows;
        selected = SbaFloatingCoupons.Project(input.ValuationDate, curves, asset, "SBA_Base", selected);
        return selected.Sum(cf =>
            cf.Amount * Math.Exp(-(Math.Log(1.0 + curves.Zero(asset.Currency, Years(input.ValuationDate, cf.Date))) + spread) *
                Years(input.ValuationDate, cf.Date)));
    }

    /// <summary>
    /// Flows on or before the date are excluded, because Trial has already collected them in cash.
    /// The value is the discounted remaining flows at the asset's calibrated spread, converted to
    /// the reporting currency.
    /// </summary>
    double Price(SbaAsset asset, string reportingCurrency, string scenario, string date, double t)
    {
        var key = (asset.Id, scenario, date, reportingCurrency);
        if (_prices.TryGetValue(key, out var cached)) return cached;
        double v = 0;
        foreach (var cf in Flows(asset, scenario).Where(cf => string.CompareOrdinal(cf.Date, date) > 0)) v += cf.Amount * _curves.DiscountFactor(asset.Currency, scenario, t, Years(date, cf.Date), _spreads[asset.Id]);
        v *= _fx.Rate(asset.Currency, reportingCurrency, scenario, t);
        _prices[key] = v;
        return v;
    }

    /// <summary>
    /// Targets are grouped by year and ordered by year. Before the first year or after the last,
    /// the nearest year's weights hold. Between them, each bucket is interpolated linearly, and a
    /// bucket missing from one side counts as zero.
    /// </summary>
    Dictionary<string, double> TargetWeights(string pool, double year)
    {
        var grid = _input.AllocationTargets.Where(x => x.Pool == pool).GroupBy(x => x.Year).OrderBy(x => x.Key).Select(g => (g.Key, g.ToDictionary(x => x.Bucket, x => x.Weight, StringComparer.Ordinal))).ToArray();
        if (grid.Length == 0) return new(StringComparer.Ordinal);
        if (year <= grid[0].Key) return new(grid[0].Item2, StringComparer.Ordinal);
        if (year >= grid[^1].Key) return new(grid[^1].Item2, StringComparer.Ordinal);
        // FindIndex returns an index of at least 1 here, because t lies strictly inside the grid.
        // For example, Equity at 0.2 in year 1 and 0.4 in year 3 gives w = 0.5 and a weight of 0.3
        // at t = 2.
        int i = Array.FindIndex(grid, g => g.Key >= year); var lo = grid[i - 1]; var hi = grid[i]; double w = (year - lo.Key) / (hi.Key - lo.Key);
        return lo.Item2.Keys.Union(hi.Item2.Keys).ToDictionary(k => k, k => (lo.Item2.GetValueOrDefault(k)) + ((hi.Item2.GetValueOrDefault(k)) - (lo.Item2.GetValueOrDefault(k))) * w, StringComparer.Ordinal);
    }

    Dictionary<string, double> ValuesByBucket(SbaAsset[] investments, Dictionary<string, List<AssetLot>> lots, double cash, string reportingCurrency, string scenario, string date, double t)
    {
        // Free cash is its own "Cash" bucket, so bucket weights are shares of investments plus
        // cash, all in the reporting currency.
        var values = new Dictionary<string, double>(StringComparer.Ordinal) { ["Cash"] = cash };
        foreach (var a in investments) values[a.AllocationBucket] = values.GetValueOrDefault(a.AllocationBucket) + TotalUnits(lots[a.Id]) * Price(a, reportingCurrency, scenario, date, t);
        return values;
    }

    /// <summary>
    /// Sells from buckets above target, then buys into buckets below target, with a tolerance band
    /// in basis points. For example, 50 bp allows a weight to sit 0.005 from target without
    /// trading.
    /// </summary>
    void Rebalance(SbaPool pool, string scenario, string date, double t, SbaAsset[] investments, Dictionary<string, List<AssetLot>> lots, ref double cash, SbaLedgerRow row, bool audit, Dictionary<string, double> rebalanceSales, Dictionary<string, double> purchases)
    {
        var targets = TargetWeights(pool.Id, t);
        var values = ValuesByBucket(investments, lots, cash, pool.Currency, scenario, date, t);
        double total = values.Values.Sum();
        if (total <= 0) return;
        double tolerance = _input.Settings.RebalanceToleranceBp / 10000.0;
        foreach (var bucket in investments.Select(a => a.AllocationBucket).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
        {
            double value = values.GetValueOrDefault(bucket);
            // Only overweight buckets outside the band sell. The excess is measured against the
            // total before any sale.
            double excess = value - total * targets.GetValueOrDefault(bucket);
            if (excess <= 0 || Math.Abs(value / total - targets.GetValueOrDefault(bucket)) <= tolerance) continue;
            var assets = investments.Where(a => a.Sellable && a.AllocationBucket == bucket).Select(a => (Asset: a, Price: Price(a, pool.Currency, scenario, date, t))).Where(x => x.Price > 0 && TotalUnits(lots[x.Asset.Id]) > 0).ToArray();
            double avail = assets.Sum(x => TotalUnits(lots[x.Asset.Id]) * x.Price);
            if (avail <= 0) continue;
            foreach (var (asset, p) in assets)
            {
                double units = TotalUnits(lots[asset.Id]);
                // The excess is sold across the bucket's assets in proportion to their value,
                // capped at each holding. For example, an excess of 50 over holdings of 60 and 40
                // sells 30 and 20.
                double proceeds = Math.Min(units * p, excess * units * p / avail);
                double u = proceeds / p;
                Sell(lots[asset.Id], u); cash += proceeds * (1 - _trading.CostRate); row.GrossAssetSales += proceeds; row.RebalanceGrossAssetSales += proceeds; row.SaleCosts += proceeds * _trading.CostRate;
                if (audit && u > 0) { row.Sales.Add(new(asset.Id, u, proceeds, "Rebalance")); rebalanceSales[asset.Id] += u; }
            }
        }
        var afterSales = ValuesByBucket(investments, lots, cash, pool.Currency, scenario, date, t);
        total = afterSales.Values.Sum();
        double cashTarget = total * targets.GetValueOrDefault("Cash");
        // Only cash above the cash target is spent. When the underweight buckets need more than
        // that, each purchase is scaled down by the same ratio: 30 spare against 60 needed buys
        // half of each.
        double residual = Math.Max(0, cash - cashTarget);
        var missing = targets.Where(x => x.Key != "Cash").ToDictionary(x => x.Key, x => Math.Max(0, total * x.Value - afterSales.GetValueOrDefault(x.Key)), StringComparer.Ordinal);
        double needed = missing.Values.Sum();
        double scale = needed <= 0 ? 0 : Math.Min(1, residual / needed);
        foreach (var (bucket, amount) in missing.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            double buy = amount * scale;
            // The band check uses post-sale weights, so a bucket already close to target is not
            // topped up.
            if (buy <= 0 || Math.Abs(afterSales.GetValueOrDefault(bucket) / total - targets.GetValueOrDefault(bucket)) <= tolerance) continue;
            var candidates = investments.Where(a => a.AllocationBucket == bucket && Price(a, pool.Currency, scenario, date, t) > 0).ToArray();
            // Purchases in a bucket are split by the assets' original market values at this date's
            // FX, not by current holdings. Non-sellable assets can be bought.
            double pounds = candidates.Sum(a => a.MarketValue * _fx.Rate(a.Currency, pool.Currency, scenario, t));
            if (pounds <= 0) continue;
            foreach (var a in candidates)
            {
                double reportingValue = buy * a.MarketValue * _fx.Rate(a.Currency, pool.Currency, scenario, t) / pounds;
                double p = Price(a, pool.Currency, scenario, date, t);
                // Each purchase opens a new lot aged from t and is bought at model price with no
                // trading cost, unlike sales.
                double units = reportingValue / p; lots[a.Id].Add(new(units, t)); cash -= reportingValue; row.RebalancePurchases += reportingValue;
                if (audit) purchases[a.Id] += units;
            }
        }
    }

    /// <summary>
    /// Sums surviving units only. Matured assets have no lots and total zero.
    /// </summary>
    static double TotalUnits(List<AssetLot> lots) => lots.Sum(x => x.Units);
    static void Sell(List<AssetLot> lots, double quantity)
    {
        double available = TotalUnits(lots);
        if (quantity <= 0 || available <= 0) return;
        // Every lot is cut by the same fraction, and original units are cut too, so later survival
        // recomputation keeps the sale. For example, lots of 3 and 1 with 2 sold become 1.5 and
        // 0.5.
        double fraction = Math.Min(1, quantity / available);
        foreach (var lot in lots) { lot.Units *= 1 - fraction; lot.OriginalUnits *= 1 - fraction; }
        // Lots reduced to almost nothing are dropped, so a full sale leaves an empty list.
        lots.RemoveAll(x => x.Units <= 1e-14 && x.OriginalUnits <= 1e-14);
    }
}
