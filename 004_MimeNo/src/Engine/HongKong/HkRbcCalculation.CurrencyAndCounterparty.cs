/*
 * Works out three parts of the Hong Kong risk-based capital run from the per-item results already
 * in _out: currency positions and charges, counterparty and other risk per part, and the
 * aggregated market risk per part. CalculateCurrency nets assets, liabilities, derivatives and
 * securities financing transactions by part and currency and writes CurrencyPositions.
 * AggregateMarket later sums those currency charges, so it needs those rows in place first.
 * CalculateCounterparty sets each part's Counterparty and OtherRisk from its item rows.
 * AggregateMarket fixes one interest-rate direction for the whole insurer, correlates five market
 * losses per part and fills MarketRisks and the summary S.
 */
using System.Globalization;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    /// <summary>
    /// Collects four amounts per (part, currency) key through AddPosition, then emits one row per
    /// key. Assets are scaled by Keep(row, true) and AssetsWithoutLac by Keep(row, false). The
    /// charge direction comes from the insurer-wide net per currency, not from the part's own net.
    /// </summary>
    private void CalculateCurrency()
    {
        Dictionary<(string Part, string Currency), (double Assets, double AssetsWithoutLac, double Liabilities, double Derivatives)> positions = [];
        // Shorthand that passes each set of amounts, with the shared dictionary, on to
        // AddPosition.
        void Add(string part, string currency, double assets, double assetsWithout, double liabilities, double derivatives) =>
            AddPosition(part, currency, assets, assetsWithout, liabilities, derivatives, positions);
        var assets = CanadaCommon.ById(_shared.Assets, x => x.Id);
        foreach (var row in _out.Assets)
        {
            // Capital-deducted and crypto assets are left out of the currency positions entirely,
            // as is any row with a positive capital deduction.
            if (row.Category is "Deducted from capital (no stress)" or "Crypto asset" || row.CapitalDeduction > 0) continue;
            var equity = Keep(row, true);
            var interest = Keep(row, false);
            // When the source asset has look-through exposures, its value is split over their
            // currencies using each exposure's BaseValue instead of the row's balance sheet value
            // and currency.
            if (assets.TryGetValue(row.AssetId, out var asset) && asset.LookThroughExposures.Count > 0)
            {
                foreach (var item in asset.LookThroughExposures)
                    Add(row.Part, item.Currency, item.BaseValue * equity, item.BaseValue * interest, 0, 0);
            }
            else
                Add(row.Part, row.Currency, row.BalanceSheetValue * equity, row.BalanceSheetValue * interest, 0, 0);
        }
        // Other liabilities count at their current estimate; every other kind counts at the net
        // current estimate.
        foreach (var liability in _out.Liabilities)
            Add(liability.Part, liability.Currency, 0, 0, liability.LiabilityKind == "Other liability" ? liability.CurrentEstimate : liability.NetCurrentEstimate, 0);
        var derivatives = CanadaCommon.ById(_out.Derivatives, x => x.DerivativeId);
        // Loops over the shared derivative inputs rather than the result rows, so a derivative
        // with no result row still counts, under Rest of business.
        foreach (var derivative in _shared.Derivatives)
        {
            var part = derivatives.TryGetValue(derivative.Id, out var row) ? row.Part : "Rest of business";
            foreach (var exposure in derivative.CurrencyExposures)
                Add(part, exposure.Currency, 0, 0, 0, exposure.BaseCurrencyExposure);
        }
        var sft = CanadaCommon.ById(_out.SecuritiesFinancingTransactions, x => x.TransactionId);
        foreach (var row in _shared.SecuritiesFinancingTransactions)
        {
            var part = sft.TryGetValue(row.Id, out var charge) ? charge.Part : "Rest of business";
            // A positive base value goes into both asset columns; a negative one becomes a
            // liability of its magnitude, e.g. -50 adds 50 to Liabilities. Zero takes the asset
            // branch and adds nothing.
            if (row.BaseValue >= 0) Add(part, row.Currency, row.BaseValue, row.BaseValue, 0, 0);
            else Add(part, row.Currency, 0, 0, -row.BaseValue, 0);
        }
        // Insurer-wide net per currency over all parts, with and without the LAC scaling; its sign
        // sets the stress direction for every part in that currency.
        var totals = positions.GroupBy(x => x.Key.Currency, StringComparer.Ordinal).ToDictionary(g => g.Key, g => (Equity: g.Sum(x => x.Value.Assets - x.Value.Liabilities + x.Value.Derivatives), Interest: g.Sum(x => x.Value.AssetsWithoutLac - x.Value.Liabilities + x.Value.Derivatives)), StringComparer.Ordinal);
        // Rows come out sorted by part ignoring case, then by currency ordinally, so the output
        // order does not depend on dictionary order.
        foreach (var ((part, currency), value) in positions.OrderBy(x => x.Key.Part, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Key.Currency, StringComparer.Ordinal))
        {
            var net = value.Assets - value.Liabilities + value.Derivatives;
            var net2 = value.AssetsWithoutLac - value.Liabilities + value.Derivatives;
            // Keys whose nets and whose asset and liability totals are all within 1e-9 of zero are
            // dropped; with assets, liabilities and net all zero, the derivatives are zero too.
            if (Math.Abs(net) < .000000001 && Math.Abs(net2) < .000000001 && Math.Abs(value.Assets) < .000000001 && Math.Abs(value.Liabilities) < .000000001) continue;
            var factor = HkRbcFactors.CurrencyFactor(_book, currency).Value;
            var direction = totals[currency];
            // A zero insurer net counts as long.
            var equitySign = direction.Equity >= 0 ? 1.0 : -1.0; var interestSign = direction.Interest >= 0 ? 1.0 : -1.0;
            // Only exposure in the insurer's direction is charged. With USD nets of +100 in one
            // part and -30 in another, the insurer net is +70 and the sign +1, so the first part
            // pays factor × 100 and the second factor × max(0, -30) = 0. The without-LAC charge
            // takes its own sign from the Interest total, while the Stress text follows the equity
            // sign.
            _out.CurrencyPositions.Add(new HkRbcCurrencyPositionResult
            {
                Part = part,
                Currency = currency,
                Assets = value.Assets,
                Liabilities = value.Liabilities,
                Derivatives = value.Derivatives,
                NetPosition = net,
                NetPositionWithoutLac = net2,
                InsurerNetPosition = direction.Equity,
                InsurerNetPositionWithoutLac = direction.Interest,
                Stress = equitySign > 0 ? "Currency falls (insurer net long)" : "Currency rises (insurer net short)",
                StressSign = equitySign,
                Factor = factor,
                Charge = factor * Math.Max(0, equitySign * net),
                ChargeWithoutLac = factor * Math.Max(0, interestSign * net2)
            });
        }
    }
    /// <summary>
    /// Asset default and other-risk losses are reduced by the policyholder share, e.g. a loss of 10
    /// with a share of 0.4 counts as 6.
    /// </summary>
    private void CalculateCounterparty()
    {
        foreach (var part in _parts.Values)
        {
            var name = part.Name;
            // Assigns rather than adds, so the extra exposure below must come after this loop or
            // it would be overwritten.
            part.Counterparty = _out.Assets.Where(x => x.Part == name).Sum(x => x.DefaultLoss * (1 - x.PolicyholderShare))
                + _out.Derivatives.Where(x => x.Part == name).Sum(x => x.DefaultCharge)
                + _out.SecuritiesFinancingTransactions.Where(x => x.Part == name).Sum(x => x.DefaultCharge)
                + _out.Liabilities.Where(x => x.Part == name).Sum(x => x.ReinsuranceDefaultCharge);
            part.OtherRisk = _out.Assets.Where(x => x.Part == name).Sum(x => x.OtherRiskLoss * (1 - x.PolicyholderShare));
        }
        // The extra exposure is used only when the input is present and positive, and it is
        // charged to Rest of business alone.
        if (_inputs.Item("OtherCounterpartyExposure") is { } exposure and > 0)
        {
            // A band from 1 to 7 is rounded to a whole band name, e.g. 3.4 gives "3"; Math.Round
            // rounds halves to even, so 2.5 gives "2". A missing band, or one outside 1–7 such as
            // 0.6 or 7.4, gives Unrated.
            var band = _inputs.Item("OtherCounterpartyBand") is { } value && value is >= 1 and <= 7 ? ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture) : "Unrated";
            Part("Rest of business").Counterparty += exposure * HkRbcFactors.DefaultFactor(_book, band).Value;
        }
    }
    /// <summary>
    /// Runs two passes over the parts. The first evaluates the interest shocks to fix one direction
    /// for the whole insurer. The second builds each part's correlated market charge and its table
    /// rows using that direction.
    /// </summary>
    private void AggregateMarket()
    {
        var ordered = OrderedParts().ToList();
        var parts = new List<MarketPart>();
        foreach (var p in ordered)
        {
            var assets = _out.Assets.Where(x => x.Part == p.Name).ToList();
            var derivatives = _out.Derivatives.Where(x => x.Part == p.Name).ToList();
            var sfts = _out.SecuritiesFinancingTransactions.Where(x => x.Part == p.Name).ToList();
            var liabilities = _out.Liabilities.Where(x => x.Part == p.Name).ToList();
            // Interest is evaluated for each combination of its two flags, so each part holds four
            // interest results.
            parts.Add(new MarketPart(p.Name, Interest(true, true, assets, derivatives, sfts, liabilities), Interest(false, true, assets, derivatives, sfts, liabilities), Interest(true, false, assets, derivatives, sfts, liabilities), Interest(false, false, assets, derivatives, sfts, liabilities)));
        }
        // The direction is chosen on total liability change minus interest change over all parts,
        // and a tie picks Up. That choice sets both the correlation matrix and which interest
        // result feeds every part.
        var upSum = parts.Sum(x => x.UpWith.LiabilityChange - x.UpWith.InterestChange); var downSum = parts.Sum(x => x.DownWith.LiabilityChange - x.DownWith.InterestChange);
        _interestUp = upSum >= downSum;
        S.InterestRateDirection = _interestUp ? "Up" : "Down";
        var matrix = HkRbcFactors.MarketCorrelation(_book, _interestUp);
        S.MarketMatrix = _interestUp ? "Sch. 7 Table 3A (interest rate up)" : "Sch. 7 Table 3B (interest rate down)";
        // Outside the amended rules the infrastructure correlation is taken as 1.
        var rhoInfra = Amended ? HkRbcFactors.InfrastructureEquityCorrelation(_book).Value : 1;
        // order keeps counting across all parts rather than restarting per part; equityOther sums
        // every part's other-equity amount for the summary.
        int order = 0; double equityOther = 0;
        foreach (var p in ordered)
        {
            var mp = parts.First(x => x.Name == p.Name);
            var assets = _out.Assets.Where(x => x.Part == p.Name).ToList(); var derivatives = _out.Derivatives.Where(x => x.Part == p.Name).ToList();
            var liabilities = _out.Liabilities.Where(x => x.Part == p.Name).ToList(); var currency = _out.CurrencyPositions.Where(x => x.Part == p.Name).ToList();
            var lacShock = liabilities.Sum(x => x.MaSpreadChange);
            // The liabilities' matching adjustment spread change is added to the asset spread loss
            // and the sum is floored at zero, both with and without LAC.
            var lacRate = Math.Max(0, SpreadLoss(true, assets) + lacShock); var withoutRate = Math.Max(0, SpreadLoss(false, assets) + lacShock);
            var equityLiability = liabilities.Sum(x => x.MaEquityChange);
            var (equityLac, infraLac, otherEquity) = EquityCharge(true, rhoInfra, assets, derivatives, equityLiability);
            var (equityWithout, infraWithout, _) = EquityCharge(false, rhoInfra, assets, derivatives, equityLiability);
            // Only the with-LAC call's other-equity amount is accumulated.
            equityOther += otherEquity;
            var propertyLac = Math.Max(0, assets.Sum(x => x.PropertyLoss * Keep(x, true)));
            var propertyWithout = Math.Max(0, assets.Sum(x => x.PropertyLoss * Keep(x, false)));
            // Reads the rows CalculateCurrency wrote; without them the currency loss here is zero.
            var fx = currency.Sum(x => x.Charge);
            var fxWithout = currency.Sum(x => x.ChargeWithoutLac);
            // Picks the (interest change, liability change) pair of the chosen direction, with and
            // without LAC.
            var upShocks = _interestUp ? (mp.UpWith.InterestChange, mp.UpWith.LiabilityChange) : (mp.DownWith.InterestChange, mp.DownWith.LiabilityChange);
            var wShocks = _interestUp ? (mp.UpWithout.InterestChange, mp.UpWithout.LiabilityChange) : (mp.DownWithout.InterestChange, mp.DownWithout.LiabilityChange);
            // The five losses go to Aggregate in a fixed order (interest, spread, equity,
            // property, currency), the same order for both variants against the same matrix.
            p.MarketWithoutLac = HkRbcFactors.Aggregate([Loss(wShocks), withoutRate, equityWithout, propertyWithout, fxWithout], matrix);
            // The with-LAC charge is capped at the without-LAC charge, so the loss-absorbing
            // effect can only lower it.
            p.MarketWithLac = Math.Min(HkRbcFactors.Aggregate([Loss(upShocks), lacRate, equityLac, propertyLac, fx], matrix), p.MarketWithoutLac);
            // Both interest directions are recorded, but only the chosen one is flagged as used in
            // the aggregation.
            AddRisk("Interest rate", "Up", mp.UpWith.InterestChange, mp.UpWith.LiabilityChange, Loss(mp.UpWithout), Loss(mp.UpWith), _interestUp, "Relative upward shocks to the specified risk-free curve, at most 200 bp (r.47)");
            AddRisk("Interest rate", "Down", mp.DownWith.InterestChange, mp.DownWith.LiabilityChange, Loss(mp.DownWithout), Loss(mp.DownWith), !_interestUp, "Relative downward shocks, at most 200 bp; no shock on negative rates (r.47)");
            AddRisk("Credit spread", string.Empty, -SpreadLoss(true, assets), lacShock, withoutRate, lacRate, true, "Band × term to maturity shocks (Table 4); the matching adjustment recalculated (r.46)");
            // Under the amended rules infrastructure equity gets its own row, and the equity note
            // reports the other equity and the correlation applied.
            if (Amended)
            {
                AddRisk("Equity — eligible infrastructure", string.Empty, -EquityLossOf(true, true, assets, derivatives), 0, infraWithout, infraLac, true, "Eligible infrastructure, Table 5A reduction factors (r.49(2A))");
                AddRisk("Equity", string.Empty, -(EquityLossOf(true, true, assets, derivatives) + EquityLossOf(true, false, assets, derivatives)), equityLiability, equityWithout, equityLac, true, $"Other equity {otherEquity:N0} and the infrastructure risk combined at {rhoInfra:P0} (Table 3C); {_ccaSource}");
            }
            else AddRisk("Equity", string.Empty, -(EquityLossOf(true, true, assets, derivatives) + EquityLossOf(true, false, assets, derivatives)), equityLiability, equityWithout, equityLac, true, "Table 5 stress factors; " + _ccaSource);
            AddRisk("Property", string.Empty, -propertyLac, 0, propertyWithout, propertyLac, true, "25% fall (r.50)");
            AddRisk("Currency", string.Empty, -fx, 0, fxWithout, fx, true, "Factor × the part's net position in the direction of the insurer's net position, not below zero, against " + _home + ", summed over the currencies (r.51(2)(b), GL36 10.3)");

            // One row of the market risks table for this part.
            void AddRisk(string risk, string direction, double assetChange, double liabilityChange, double lossWithoutLac, double loss, bool used, string note) =>
                _out.MarketRisks.Add(new HkRbcMarketRiskResult
                {
                    Order = ++order, Part = p.Name, Risk = risk, Direction = direction, AssetChange = assetChange, LiabilityChange = liabilityChange,
                    LossWithoutLac = lossWithoutLac, Loss = loss, UsedInAggregation = used, Note = note
                });
        }
        // Each summary figure is taken through Risk by the same risk and direction labels used in
        // AddRisk above; the interest figure follows the chosen direction.
        S.InterestRateUp = Risk("Interest rate", "Up", false); S.InterestRateDown = Risk("Interest rate", "Down", false); S.InterestRateRisk = _interestUp ? S.InterestRateUp : S.InterestRateDown;
        // Outside the amended rules the other-equity figure equals the full equity risk.
        S.CreditSpreadRisk = Risk("Credit spread", string.Empty, false); S.EquityRisk = Risk("Equity", string.Empty, false); S.EquityInfrastructureRisk = Risk("Equity — eligible infrastructure", string.Empty, false); S.EquityOtherRisk = Amended ? equityOther : S.EquityRisk;
        S.PropertyRisk = Risk("Property", string.Empty, false); S.CurrencyRisk = Risk("Currency", string.Empty, false);
        // A plain sum of the five risks with no correlation, giving the undiversified total.
        S.MarketRiskUndiversified = S.InterestRateRisk + S.CreditSpreadRisk + S.EquityRisk + S.PropertyRisk + S.CurrencyRisk;
    }
}
