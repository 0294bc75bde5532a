/*
 * Computes the LAGIC asset risk charge for each fund and writes the per-stress rows and summary
 * totals. AggregateAssetRisk first builds the input-tab losses shared across funds. It then
 * filters each fund's asset, derivative, SFT, liability and currency rows, reduces them to stress
 * losses and passes these to LagicEngine.AggregateAssetStresses with the book's correlation. The
 * before-tax aggregates are then summed, a capped tax benefit is shared out pro rata, and summary
 * totals are read back from the stress rows. Positions and Optional turn per-row changes into a
 * net shortfall, and Pos accumulates foreign currency positions by fund and currency.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Australia;

internal sealed partial class LagicCalculation
{
    private void AggregateAssetRisk()
    {
        // Runs before the fund loop, which reads IlliquidityPremiumGain from the liability rows as
        // the life spread offset.
        CalculateIlliquidityPremiumStress();
        var correlation = LagicFactors.AssetCorrelation(_book, IsLife);

        // Negative inputs are floored at zero before their factor is applied. Unclosed business
        // counts only outside life. The total is added once, to the default fund's default stress.
        double sharedStresses = 0;
        if (_inputs.Item("UnpaidPremiumsUnder6Months") is { } under)
            sharedStresses += Math.Max(0, under) * LagicFactors.UnpaidPremium(_book, IsLife, false).Value;
        if (_inputs.Item("UnpaidPremiumsOver6Months") is { } over)
            sharedStresses += Math.Max(0, over) * LagicFactors.UnpaidPremium(_book, IsLife, true).Value;
        if (!IsLife && _inputs.Item("UnclosedBusiness") is { } unclosed)
            sharedStresses += Math.Max(0, unclosed) * LagicFactors.UnclosedBusiness(_book).Value;
        if (_inputs.Item("RelatedPartyLoans") is { } related)
            sharedStresses += Math.Max(0, related) * LagicFactors.FullDefault(_book, IsLife).Value;
        if (_inputs.Item("OverdueReinsuranceRecoverables") is { } overdue)
            sharedStresses += Math.Max(0, overdue) * LagicFactors.OverdueReinsurance(_book, IsLife).Value;

        // Shared across funds and incremented by the local row helper, so stress row Order runs on
        // through all funds rather than restarting per fund.
        int order = 0;
        foreach (var f in OrderedFunds())
        {
            // Materialised once per fund because Positions sums these lists four times and the
            // later stresses sum them again.
            var assets = _out.Assets.Where(a => a.Fund == f.Fund).ToList();
            var derivatives = _out.Derivatives.Where(d => d.Fund == f.Fund).ToList();
            var sfts = _out.SecuritiesFinancingTransactions.Where(s => s.Fund == f.Fund).ToList();
            var liabilities = _out.Liabilities.Where(l => l.Fund == f.Fund).ToList();
            var currencies = _out.CurrencyPositions.Where(p => p.Fund == f.Fund).ToList();
            // Each pair is the fund's summed asset-side change (assets net of policyholder share,
            // plus derivatives and SFTs) and liability-side change. Only the shortfall from
            // Optional reaches the aggregation.
            var rateUp = Positions(a => a.RealInterestUpChange, d => d.RealInterestUpChange, s => s.RealInterestUpChange, l => l.RealInterestUpChange, ref assets, ref derivatives, ref sfts, ref liabilities);
            var rateDown = Positions(a => a.RealInterestDownChange, d => d.RealInterestDownChange, s => s.RealInterestDownChange, l => l.RealInterestDownChange, ref assets, ref derivatives, ref sfts, ref liabilities);
            var inflationUp = Positions(a => a.InflationUpChange, d => d.InflationUpChange, s => s.InflationUpChange, l => l.InflationUpChange, ref assets, ref derivatives, ref sfts, ref liabilities);
            var inflationDown = Positions(a => a.InflationDownChange, d => d.InflationDownChange, s => s.InflationDownChange, l => l.InflationDownChange, ref assets, ref derivatives, ref sfts, ref liabilities);
            // The currency losses are summed currency by currency, with no offset between them.
            double foreignAssets = currencies.Sum(p => p.AppreciationLoss), foreignLiabilities = currencies.Sum(p => p.DepreciationLoss);
            // Sums equity losses on assets and derivatives, floored at zero, despite the variable
            // name.
            double currencyRiskAssets = Math.Max(0, assets.Sum(a => a.EquityLoss) + derivatives.Sum(d => d.EquityLoss));
            double exposedAssets = Math.Max(0, assets.Sum(a => a.PropertyLoss));
            double eligibleAssets = assets.Sum(a => a.CreditSpreadLoss);
            double eligibleLiabilities = liabilities.Sum(l => l.IlliquidityPremiumGain);
            // The default factors alone on the spread holdings: the floor of the life spread stress.
            double equityRiskBase = assets.Where(a => a.SpreadDefaultFactor is not null)
                .Sum(a => a.Exposure * (1 - EquityShareOf(a)) * a.SpreadDefaultFactor!.Value * (1 - a.PolicyholderShare));
            // For life, the illiquidity premium gain offsets the spread loss, but never below the
            // default-factor floor. For example, a spread loss of 100, a gain of 130 and a floor
            // of 10 give max(-30, 10) = 10. Outside life it is the spread loss floored at zero.
            double hedgeFundStress = IsLife ? Math.Max(eligibleAssets - eligibleLiabilities, equityRiskBase) : Math.Max(0, eligibleAssets);
            // Unlike the other stresses, this sum is not floored at zero.
            double defaultStress = assets.Sum(a => a.DefaultLoss)
                                    + derivatives.Sum(d => d.DefaultCharge)
                                    + sfts.Sum(s => s.DefaultCharge)
                                    + liabilities.Sum(l => l.ReinsuranceDefaultCharge)
                                    + (f.Fund == DefaultFund ? sharedStresses : 0);
            // Rate and inflation stresses enter only as liability-over-asset shortfalls. The
            // currency, equity, property, spread and default losses enter as already computed.
            var agg = LagicEngine.AggregateAssetStresses(Optional(rateUp), Optional(rateDown), Optional(inflationUp), Optional(inflationDown),
                foreignAssets, foreignLiabilities, currencyRiskAssets, exposedAssets, Math.Max(0, hedgeFundStress), defaultStress, correlation);
            // Keeps the directions chosen by the aggregation for each fund, for use outside this
            // method.
            _directions[f.Fund] = (agg.RealInterestUp, agg.InflationUp, agg.CurrencyAppreciation);
            f.AssetRiskBeforeTax = agg.Aggregate;
            f.AssetStressesSum = agg.StressesSum;
            f.AssetRiskDirections = $"real rates {(agg.RealInterestUp ? "up" : "down")}, inflation {(agg.InflationUp ? "up" : "down")}, AUD {(agg.CurrencyAppreciation ? "appreciation" : "depreciation")}";
            var names = LagicFactors.StressNames;
            // The up row is flagged as used when the aggregation picked rates up and the down row
            // otherwise, so exactly one of each pair is marked. Sign is -1 on the up and
            // appreciation rows and 1 on every other row.
            AddStressPolicyholderBlock(names[0], "Up", rateUp, Optional(rateUp), -1, agg.RealInterestUp,
                "Nominal and real risk-free rates up by max(3%, r) × 25%, at most 200 bp");
            AddStressPolicyholderBlock(names[0], "Down", rateDown, Optional(rateDown), 1, !agg.RealInterestUp,
                "Down by max(3%, r) × 20%, at most 200 bp");
            AddStressPolicyholderBlock(names[1], "Up", inflationUp, Optional(inflationUp), -1, agg.InflationUp,
                "Expected inflation and nominal rates +125 bp; indexed items unchanged");
            AddStressPolicyholderBlock(names[1], "Down", inflationDown, Optional(inflationDown), 1, !agg.InflationUp,
                "−50 bp to −100 bp with the nominal rate");
            double totalForeignAssets = currencies.Sum(p => p.Assets + p.Derivatives);
            double totalForeignLiabilities = currencies.Sum(p => p.Liabilities);
            double appreciation = LagicFactors.CurrencyAppreciation(_book, IsLife).Value;
            double depreciation = LagicFactors.CurrencyDepreciation(_book, IsLife).Value;
            // The change columns show the factor applied to total foreign positions. The charge
            // column is the currency-by-currency loss sum used in the aggregation.
            AddStressPolicyholderBlock(names[2], "Appreciation",
                (-appreciation * totalForeignAssets, -appreciation * totalForeignLiabilities), foreignAssets, -1,
                agg.CurrencyAppreciation,
                "AUD +25%: foreign items −20%; losses summed currency by currency");
            AddStressPolicyholderBlock(names[2], "Depreciation",
                (depreciation * totalForeignAssets, depreciation * totalForeignLiabilities), foreignLiabilities, 1,
                !agg.CurrencyAppreciation,
                "AUD −25%: foreign items +33.3%; losses summed currency by currency");
            // Single-direction stresses are always flagged as used, and their asset change is the
            // negated loss with no liability change.
            AddStressPolicyholderBlock(names[3], "", (-currencyRiskAssets, 0), currencyRiskAssets, 1, true,
                $"Dividend yield {_dividendYield:P2} ({_dividendYieldSource}) + 2.5% listed (fall {_listedFall:P1}) / + 3% other (fall {_otherFall:P1})");
            AddStressPolicyholderBlock(names[4], "", (-exposedAssets, 0), exposedAssets, 1, true,
                "Rental or earnings yield + 2.75%");
            AddStressPolicyholderBlock(names[5], "",
                (-eligibleAssets, -eligibleLiabilities), Math.Max(0, hedgeFundStress), 1, true,
                IsLife
                    ? "Table 1 spreads and default factors; illiquidity premium offset " +
                      eligibleLiabilities.ToString("N0") + "; at least the default factors (" +
                      equityRiskBase.ToString("N0") + ")"
                    : "Table 1 spreads and default factors");
            AddStressPolicyholderBlock("Default", "", (-defaultStress, 0), defaultStress, 1, true,
                f.Fund == DefaultFund && sharedStresses > 0 ? $"Including {sharedStresses:N0} on the LAGIC tab items" : "Added outside the square root");

            // One row of the stresses table for this fund: the asset and liability changes, the
            // loss that feeds the aggregation and whether the direction is the one aggregated.
            void AddStressPolicyholderBlock(string stress, string direction, (double Assets, double Liabilities) change, double charge, int sign, bool used, string note) =>
                _out.Stresses.Add(new LagicStressResult
                {
                    Order = ++order, Fund = f.Fund, Stress = stress, Direction = direction, Sign = sign, AssetChange = change.Assets,
                    LiabilityChange = change.Liabilities, Charge = charge, UsedInAggregation = used, Note = note
                });
        }
        // Taken from _funds, not from OrderedFunds, so the total and allocation cover every fund
        // in that dictionary.
        var fundResults = _funds.Values.ToList();
        double total = fundResults.Sum(f => f.AssetRiskBeforeTax);
        double tax = 0;

        // A tax benefit arises only when there are positive deferred tax liabilities and a
        // positive total charge. Otherwise tax stays zero.
        if (_inputs.Item("DeferredTaxLiabilities") is { } deferred
            && deferred > 0
            && total > 0)
        {
            // A TaxRate input takes precedence and is registered in the book with its source note.
            // Without it, the factor-table rate is used.
            double rate = _inputs.Item("TaxRate") is { } taxRate
                ? _book.Get(
                    "Asset.TaxBenefit.Rate",
                    taxRate,
                    $"LAGIC tab, TaxRate ({taxRate:P1})").Value
                : LagicFactors.TaxRate(_book, IsLife).Value;
            // The rate is clamped to [0, 1] and the benefit is capped at the deferred tax. For
            // example, a rate of 0.3 on a total of 1000 with 200 deferred gives min(300, 200) =
            // 200.
            tax = Math.Min(Math.Clamp(rate, 0.0, 1.0) * total, deferred);
        }

        foreach (var f in fundResults)
        {
            // The benefit is shared in proportion to each fund's before-tax charge. A fund with
            // 400 of a 1000 total gets 80 of a 200 benefit. The guard avoids dividing by a zero
            // total.
            f.AssetRiskTaxBenefit = total > 1e-9
                ? tax * f.AssetRiskBeforeTax / total
                : 0;
            f.AssetRiskCharge = f.AssetRiskBeforeTax - f.AssetRiskTaxBenefit;
        }

        var stressNames = LagicFactors.StressNames;
        // Each summary value sums that stress row's charge over all funds, whether or not the row
        // was used in the aggregation.
        S.RealInterestUp = DirectionUp(stressNames[0], "Up");
        S.RealInterestDown = DirectionUp(stressNames[0], "Down");
        S.InflationUp = DirectionUp(stressNames[1], "Up");
        S.InflationDown = DirectionUp(stressNames[1], "Down");
        S.CurrencyAppreciation = DirectionUp(stressNames[2], "Appreciation");
        S.CurrencyDepreciation = DirectionUp(stressNames[2], "Depreciation");
        S.EquityStress = DirectionUp(stressNames[3], "");
        S.PropertyStress = DirectionUp(stressNames[4], "");
        S.CreditSpreadStress = DirectionUp(stressNames[5], "");
        S.DefaultStress = DirectionUp("Default", "");
    }

    /// <summary>A stress's charge in one direction, summed over the funds.</summary>
    private double DirectionUp(string stress, string direction) =>
        _out.Stresses.Where(x => x.Stress == stress && x.Direction == direction).Sum(x => x.Charge);

    /// <summary>
    /// An asset id absent from _equityShares gets the dictionary default, so its whole exposure
    /// counts as non-equity in the default-factor floor.
    /// </summary>
    private double EquityShareOf(LagicAssetChargeResult a)
        => _equityShares.GetValueOrDefault(a.AssetId);
    /// <summary>
    /// Adds one position to the running totals for its fund and currency. Calls for the same pair
    /// accumulate.
    /// </summary>
    private void Pos(string fund, string currency, double assets, double liabilities, double derivatives,
        ref Dictionary<(string Fund, string Currency), (double Assets, double Liabilities, double Derivatives)> positions)
    {
        // Currency codes are trimmed and upper-cased, so " usd " and "USD" share one key. Blank
        // codes and the home currency are skipped.
        string normalised = (currency ?? "").Trim().ToUpperInvariant();
        if (normalised.Length == 0 || normalised == _home) return;
        var key = (fund, normalised);
        var value = positions.GetValueOrDefault(key);
        positions[key] = (value.Assets + assets, value.Liabilities + liabilities, value.Derivatives + derivatives);
    }
    /// <summary>
    /// Order is the running count plus one, so components are numbered 1, 2, 3… in the order they
    /// are added.
    /// </summary>
    private void ComponentRow(string id, string group, string text, double amount, string note = "")
        => _out.Components.Add(new CanadaComponentResult
        {
            Order = _out.Components.Count + 1,
            ComponentId = id,
            Group = group,
            Component = text,
            Amount = amount,
            Note = note
        });
    /// <summary>
    /// Asset changes are scaled by one minus the policyholder share, while derivative and SFT
    /// changes count in full. A null change counts as zero.
    /// </summary>
    private static (double Assets, double Liabilities) Positions(
        Func<LagicAssetChargeResult, double?> asset,
        Func<LagicDerivativeChargeResult, double?> derivative,
        Func<LagicSftChargeResult, double?> sft,
        Func<LagicLiabilityChargeResult, double?> liability,
        ref List<LagicAssetChargeResult> assets,
        ref List<LagicDerivativeChargeResult> derivatives,
        ref List<LagicSftChargeResult> sfts,
        ref List<LagicLiabilityChargeResult> liabilities)
        => (assets.Sum(x => (asset(x) ?? 0) * (1 - x.PolicyholderShare))
             + derivatives.Sum(x => derivative(x) ?? 0)
             + sfts.Sum(x => sft(x) ?? 0),
            liabilities.Sum(x => liability(x) ?? 0));

    /// <summary>
    /// The loss is the amount by which the liability change exceeds the asset change, or zero
    /// otherwise. Changes of 80 and 100 give 20, and 120 and 100 give 0.
    /// </summary>
    internal static double Optional((double Assets, double Liabilities) p) => Math.Max(0, p.Liabilities - p.Assets);

    private sealed partial record LifeBlock(
        LagicLiabilityChargeResult Row,
        LiabilityInput Input,
        LicatModelKind Kind,
        double Rate,
        double RiskFreeRate,
        double Scale,
        LifeStresses Stresses);
}
