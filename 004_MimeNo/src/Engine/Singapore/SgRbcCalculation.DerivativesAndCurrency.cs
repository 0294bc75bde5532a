/*
 * Computes counterparty charges for derivatives and securities financing transactions, nets
 * foreign-currency open positions per fund and portfolio, and adds every asset, derivative,
 * financing and liability result into its portfolio state. The derivative and financing passes add
 * rows to _out, and CalculateCurrency reads those rows back to place currency exposures, so both
 * passes must run before it. CalculateCurrency also reads _out.Assets and _out.Liabilities, which
 * must already be filled. UnitReserveScale caches one value per insurance fund in _unitScale, so
 * the value stays fixed at whatever _out held on the first call for that fund.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    /// <summary>
    /// Builds one charge row per shared derivative that also has a run input with the same Id; a
    /// shared derivative with no matching input is skipped without any row or note.
    /// </summary>
    private void CalculateDerivatives()
    {
        var derivatives = CanadaCommon.ById(_run.Derivatives, x => x.Id);
        // Computed once before the loop, so every equity derivative in the run is charged at the
        // same segment A rate, including the _ccaMxwo increment.
        var equitySegmentA = SgRbcFactors.EquitySegmentA(_book).Value + _ccaMxwo;

        foreach (var derivative in _shared.Derivatives)
        {
            if (!derivatives.TryGetValue(derivative.Id, out var input)) continue;
            // user stays null when the trade has no trade line; the null-conditional reads below
            // then fall back to the rating category, the input collateral or default fund
            // placement.
            _tradeLines.TryGetValue(input.Id, out var user);
            var (counterpartyClass, classSource) =
                SgRbcClassifier.TradeClass(user, input.IcsCredit?.RatingCategory);
            var maturityYears = CanadaCommon.ExposureMaturityYears(_run, input);
            var category = CanadaCommon.AddOnCategory(input);
            var exemption = CanadaCommon.AddOnExemption(input);
            var fund = FundOf(user?.Fund);
            var portfolio = Portfolio(fund, SgRbcItemCatalog.NormalizePortfolio(user?.MaPortfolio));

            // Collateral is chosen in this order: a finite user value floored at zero, then
            // eligible credit collateral after a haircut clamped to 0–1, then zero. Example: a
            // base of 1,000 with a 0.15 haircut gives 850, and a haircut of 1.4 is clamped to 1
            // and gives 0.
            var row = new SgRbcDerivativeChargeResult
            {
                DerivativeId = input.Id,
                Name = input.Name,
                DerivativeType = input.DerivativeType,
                Counterparty = input.Counterparty,
                Fund = portfolio.Fund,
                Portfolio = portfolio.Portfolio,
                CounterpartyClass = counterpartyClass,
                ClassSource = classSource,
                MarketValue = derivative.BaseValue,
                Notional = CanadaCommon.Notional(_run, input),
                // Literal: 4.3.1.3 defines the "adjusted exposure value". The increase by the notional is
                // the Canadian replacement-cost convention (Appendix F offset) carried over as best effort;
                // the selected close-out approach does not authorise a notional add-on.
                Collateral = user?.Collateral is { } co && double.IsFinite(co) ? Math.Max(0, co)
                    : input.IcsCredit?.CollateralEligible == true && input.IcsCredit.CollateralValueBase.HasValue
                        ? Math.Max(0, input.IcsCredit.CollateralValueBase.Value *
                                      (1d - Math.Clamp(input.IcsCredit.CollateralHaircut ?? 0d, 0d, 1d))) : 0d
            };

            // Both factors are set to zero rather than left null, so the exposure line below can
            // still run, and the default charge comes out as zero.
            if (CanadaCommon.CentrallyCleared(input))
            {
                row.CreditExposureFactor = 0d;
                row.DefaultFactor = 0d;
                row.Note = "Exchange-traded or centrally cleared, not dependent on the issuer: no counterparty " +
                    "exposure (4.3.6.4(a)).";
            }
            else
            {
                // An exempted trade keeps its replacement cost but gets no notional add-on, and
                // the exemption text replaces the add-on wording in the note.
                row.CreditExposureFactor = exemption is null
                    ? SgRbcFactors.CreditExposureFactor(_book, category, maturityYears).Value : 0d;
                // The default factor depends only on the counterparty class; maturity affects the
                // charge only through the add-on factor and the time discount.
                row.DefaultFactor = SgRbcFactors.DefaultFactor(_book, counterpartyClass).Value;
                row.Note = exemption is null
                    ? $"Replacement cost {Math.Max(0d, derivative.BaseValue):N0} + notional {row.Notional:N0} × " +
                      $"{row.CreditExposureFactor:P2} ({category}, {maturityYears:0.#} years, Appendix 4H), less " +
                      "collateral."
                    : $"Replacement cost {Math.Max(0d, derivative.BaseValue):N0}, less collateral. {exemption}";
            }

            // The factor is never null here because both branches above set it. Example: a market
            // value of −200 floors to 0, and with a notional of 10,000 at 0.5% and collateral of
            // 20 the exposure is 0 + 50 − 20 = 30.
            row.Exposure = Math.Max(0d, Math.Max(0d, derivative.BaseValue) + row.Notional * row.CreditExposureFactor!.Value -
                row.Collateral);
            // Only maturities under one year are discounted; at one year or more the factor is 1
            // and no discount wording is added to the note.
            var discount = maturityYears < 1d ? SgRbcFactors.TimeDiscountFactor(maturityYears) : 1d;
            row.DefaultCharge = row.Exposure * row.DefaultFactor!.Value * discount;
            if (discount < 1d) row.Note += $" × the time discount factor {discount:0.000} (4.3.1.3A).";

            if (CanadaCommon.IsEquityDerivative(input))
            {
                // A negative delta gives a negative EquityLoss, which AccumulatePortfolios adds
                // into EquityA and so lowers the portfolio's segment A charge.
                row.EquityDelta = derivative.UnderlyingDeltaExposureBase;
                row.EquityLoss = row.EquityDelta * equitySegmentA;
                row.Note = (row.Note + $" Equity notional position {row.EquityDelta:N0} × segment A {equitySegmentA:P1} (4.3.2.3; " +
                            "the out-of-the-money adjustment of 4.3.2.4 is not modelled)" +
                            (row.EquityDelta < 0 ? ": a short position offsets segment A." : ".")).Trim();
            }

            _out.Derivatives.Add(row);
        }
    }

    /// <summary>
    /// Follows the derivative pattern, but collateral and net exposure come from the shared regime
    /// engine, with the user's collateral passed in as an override.
    /// </summary>
    private void CalculateFinancing()
    {
        var transactions = CanadaCommon.ById(_run.SecuritiesFinancingTransactions, x => x.Id);
        foreach (var shared in _shared.SecuritiesFinancingTransactions)
        {
            if (!transactions.TryGetValue(shared.Id, out var input)) continue;
            _tradeLines.TryGetValue(input.Id, out var user);
            var (counterpartyClass, classSource) =
                SgRbcClassifier.TradeClass(user, input.IcsCredit?.RatingCategory, input.CounterpartyCqs);
            // Gross exposure is floored at zero only for reporting; the net exposure used in the
            // charge comes from RegimeExposure and does not depend on this value.
            var gross = Math.Max(0d, shared.GrossCounterpartyExposure);
            var (collateral, exposure) = SecuritiesFinancingTransactionEngine.RegimeExposure(shared, user?.Collateral);
            var portfolio = Portfolio(FundOf(user?.Fund), SgRbcItemCatalog.NormalizePortfolio(user?.MaPortfolio));
            // Literal: 4.3.3.1 covers standardised credit repurchase/lending/borrowing transactions with
            // Acceptable Collateral (Appendix 4F). The retained policy runs through the shared regime engine,
            // which under the IMM also supports non-standardised credit-derivative collateral at 4.3.4.2.
            var row = new SgRbcSftChargeResult
            {
                TransactionId = input.Id,
                Name = input.Name,
                TransactionType = input.TransactionType,
                Counterparty = input.Counterparty,
                Fund = portfolio.Fund,
                Portfolio = portfolio.Portfolio,
                CounterpartyClass = counterpartyClass,
                ClassSource = classSource,
                AssetValue = shared.AssetValue,
                LiabilityValue = shared.LiabilityValue,
                GrossExposure = gross,
                Collateral = collateral,
                NetExposure = exposure,
                DefaultFactor = SgRbcFactors.DefaultFactor(_book, counterpartyClass).Value,
                Note = SecuritiesFinancingTransactionEngine.RegimeExposureNote(shared, user?.Collateral) +
                    " Acceptable collateral (Appendix 4F); charged at the Table 4H charge of the counterparty class."
            };
            // Unlike derivatives, no time discount is applied, so the charge is simply net
            // exposure times the class factor.
            row.DefaultCharge = row.NetExposure * row.DefaultFactor;
            _out.SecuritiesFinancingTransactions.Add(row);
        }
    }

    private void CalculateCurrency()
    {
        // Positions are keyed by fund, portfolio and trimmed upper-case currency code, so "usd "
        // and "USD" add into the same entry.
        var positions = new Dictionary<(string, string, string), (double Assets, double Liabilities, double Derivatives)>();
        void Add(string fund, string portfolio, string currency, double assets, double liabilities, double derivatives)
        {
            // Entries with a blank currency are dropped here, so their amounts never reach any
            // position.
            if (string.IsNullOrWhiteSpace(currency)) return;
            var key = (fund, portfolio, currency.Trim().ToUpperInvariant());
            var current = positions.GetValueOrDefault(key);
            positions[key] = (current.Assets + assets, current.Liabilities + liabilities,
                current.Derivatives + derivatives);
        }

        var sharedAssets = CanadaCommon.ById(_shared.Assets, x => x.Id);
        var inputAssets = CanadaCommon.ById(_run.Assets, x => x.Id);
        foreach (var asset in _out.Assets)
        {
            // These asset categories are left out of the currency positions entirely.
            if (asset.Category is "Non-standard instrument or other structured product"
                or "Deducted from financial resources" or "Reinsurers' share of policy liabilities") continue;
            // own is the part of the asset not backing unit reserves; an asset fully backing unit
            // reserves adds nothing.
            var own = 1d - asset.UnitReserveShare;
            if (own <= 0d) continue;
            var gold = inputAssets.TryGetValue(asset.AssetId, out var input) && IsGold(input);
            // Look-through exposures are rescaled so they sum to the balance sheet value. Example:
            // a value of 900 against 600 USD and 400 EUR gives a scale of 0.9, so 540 USD and 360
            // EUR, each then times own. A look-through total near zero gives a scale of 0, and the
            // gold check does not apply on this path.
            if (sharedAssets.TryGetValue(asset.AssetId, out var result) && result.LookThroughExposures.Count > 0)
            {
                var lookThroughTotal = result.LookThroughExposures.Sum(x => x.BaseValue);
                var scale = Math.Abs(lookThroughTotal) > 0.000000001d ? asset.BalanceSheetValue / lookThroughTotal : 0d;
                foreach (var exposure in result.LookThroughExposures)
                    Add(asset.Fund, asset.Portfolio, exposure.Currency, exposure.BaseValue * scale * own, 0, 0);
                continue;
            }
            // A gold or bullion asset is booked under XAU instead of its stated currency.
            Add(asset.Fund, asset.Portfolio, gold ? "XAU" : asset.Currency, asset.BalanceSheetValue * own, 0, 0);
        }

        foreach (var liability in _out.Liabilities)
        {
            // Policy liabilities other than "Other liability" are cut by UnitReserveScale, which
            // is below 1 only for investment-linked funds whose reserves are partly covered by
            // unit-backed assets.
            var reserve = liability.LiabilityKind == "Other liability"
                ? liability.PolicyLiability : liability.PolicyLiability * UnitReserveScale(liability.InsuranceFund);
            Add(liability.Fund, liability.Portfolio, liability.Currency, 0, reserve, 0);
        }

        var derivativeCharges = CanadaCommon.ById(_out.Derivatives, x => x.DerivativeId);
        // Each currency exposure is placed in the fund and portfolio of its charge row; without a
        // row it falls back to the adjusted main fund and "Rest of the fund".
        foreach (var derivative in _shared.Derivatives)
        {
            var charge = derivativeCharges.GetValueOrDefault(derivative.Id);
            foreach (var exposure in derivative.CurrencyExposures)
                Add(charge?.Fund ?? SgRbcItemCatalog.AdjustedFundOf(_mainFund),
                    charge?.Portfolio ?? "Rest of the fund", exposure.Currency, 0, 0, exposure.BaseCurrencyExposure);
        }

        var sftCharges = CanadaCommon.ById(_out.SecuritiesFinancingTransactions, x => x.TransactionId);
        foreach (var sft in _shared.SecuritiesFinancingTransactions)
        {
            var charge = sftCharges.GetValueOrDefault(sft.Id);
            var fund = charge?.Fund ?? SgRbcItemCatalog.AdjustedFundOf(_mainFund);
            var portfolio = charge?.Portfolio ?? "Rest of the fund";
            // A positive financing value counts as an asset and a negative one as a liability of
            // the same size, so both add to the net position with the same sign.
            if (sft.BaseValue >= 0) Add(fund, portfolio, sft.Currency, sft.BaseValue, 0, 0);
            else Add(fund, portfolio, sft.Currency, 0, -sft.BaseValue, 0);
        }

        // Sorting gives a fixed output order. Portfolio is compared ignoring case for ordering
        // only, while the dictionary keys still keep differently cased portfolios apart.
        foreach (var pair in positions.OrderBy(x => x.Key.Item1, StringComparer.Ordinal)
                     .ThenBy(x => x.Key.Item2, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Key.Item3, StringComparer.Ordinal))
        {
            var (fundName, portfolioName, currency) = pair.Key;
            var (longAssets, shortLiabilities, derivativesNet) = pair.Value;
            var net = longAssets - shortLiabilities + derivativesNet;
            // A row is skipped only when net, assets and liabilities are all effectively zero,
            // which also means the derivatives amount is effectively zero.
            if (Math.Abs(net) < 0.000000001d && Math.Abs(longAssets) < 0.000000001d &&
                Math.Abs(shortLiabilities) < 0.000000001d) continue;
            _out.CurrencyPositions.Add(new SgRbcCurrencyPositionResult
            {
                Fund = fundName,
                Portfolio = portfolioName,
                Currency = currency,
                Assets = longAssets,
                Liabilities = shortLiabilities,
                Derivatives = derivativesNet,
                NetOpenPosition = net
            });
        }

        var factor = SgRbcFactors.CurrencyFactor(_book).Value;
        foreach (var group in _out.CurrencyPositions
                     .GroupBy(x => (x.Fund, x.Portfolio)))
        {
            // long0 sums the positive net positions in the group, and short0 is the size of the
            // negative ones.
            var long0 = group.Where(x => x.NetOpenPosition > 0).Sum(x => x.NetOpenPosition);
            var short0 = -group.Where(x => x.NetOpenPosition < 0).Sum(x => x.NetOpenPosition);
            // The two OIF funds get their own threshold, passed in through the occ flag.
            var occ = group.Key.Fund is "OIF-Par" or "OIF-Others";
            var threshold = SgRbcFactors.CurrencyThreshold(_book, occ).Value;
            // The threshold base floors each balance sheet value at zero, leaves out reinsurers'
            // share and counts only the part not backing unit reserves.
            var assets = _out.Assets.Where(x => x.Fund == group.Key.Fund && x.Portfolio == group.Key.Portfolio
                    && x.Category != "Reinsurers' share of policy liabilities")
                .Sum(x => Math.Max(0d, x.BalanceSheetValue) * (1d - x.UnitReserveShare));
            // Example: long 500, short 300, a 5% threshold and assets of 4,000 give max(0, 500 −
            // 200) = 300, which is then multiplied by factor.
            var exposure = Math.Max(0d, Math.Max(long0, short0) - threshold * assets);
            // The key joins fund and portfolio with "|", and the tuple keeps the threshold and
            // asset base alongside the exposure.
            _currencyExposure[group.Key.Fund + "|" + group.Key.Portfolio] = (exposure, threshold, assets);
            var state = PortfolioOf(group.Key.Fund, group.Key.Portfolio);
            state.Currency = factor * exposure;
            // A note is written only when there is an exposure or some open position, so empty
            // groups leave the portfolio note unchanged.
            if (exposure > 0 || long0 + short0 > 0)
                state.Note = (state.Note + $" Foreign currency: max(long {long0:N0}, short {short0:N0}) − {threshold:P0} × assets " +
                              $"{assets:N0} = exposure {exposure:N0}, × {factor:P0} (4.3.5.6–4.3.5.7).").Trim();
        }
    }

    private static bool IsGold(AssetInput a)
    {
        // Padding with spaces lets " gold " match a whole word at the start or end of the text
        // while skipping words like "golden"; "bullion" matches anywhere.
        var text = $" {a.Name} {a.AlternativeSubtypeDisplay} ".ToLowerInvariant();
        return text.Contains(" gold ", StringComparison.Ordinal) || text.Contains("bullion", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the share of a fund's policy liabilities not covered by unit-backed assets. Example:
    /// 800 covered against 1,000 relevant gives 0.2, and covered amounts above the relevant total
    /// clamp to 0. A fund with no relevant liabilities, or one that is not investment-linked,
    /// returns 1.
    /// </summary>
    private double UnitReserveScale(string insuranceFund)
    {
        if (!SgRbcItemCatalog.IsInvestmentLinkedFund(insuranceFund)) return 1d;
        if (_unitScale.TryGetValue(insuranceFund, out var cached)) return cached;
        var covered = _out.Assets.Where(x => x.InsuranceFund == insuranceFund)
            .Sum(x => Math.Max(0d, x.BalanceSheetValue) * x.UnitReserveShare);
        var relevant = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.InsuranceFund == insuranceFund)
            .Sum(x => Math.Max(0d, x.PolicyLiability));
        var scale = relevant > 0.000000001d ? Math.Clamp(1d - covered / relevant, 0d, 1d) : 1d;
        _unitScale[insuranceFund] = scale;
        return scale;
    }

    private void AccumulatePortfolios()
    {
        // Each asset's charges are weighted by its C2Share before being added to the portfolio.
        foreach (var asset in _out.Assets)
        {
            var state = PortfolioOf(asset.Fund, asset.Portfolio);
            var s = asset.C2Share;
            state.EquityA += asset.EquityChargeA * s;
            state.EquityAPrime += asset.EquityChargeAPrime * s;
            state.EquityB += asset.EquityChargeB * s;
            state.EquityBPrime += asset.EquityChargeBPrime * s;
            state.SpreadAssets += asset.CreditSpreadLoss * s;
            state.Property += asset.PropertyLoss * s;
            state.Counterparty += asset.DefaultLoss * s;
            state.Miscellaneous += asset.MiscellaneousLoss * s;
            state.AssetUp += (asset.InterestUpChange ?? 0) * s;
            state.AssetDown += (asset.InterestDownChange ?? 0) * s;
        }
        // Derivative, financing and liability contributions are added at full size, with no share
        // weighting.
        foreach (var derivative in _out.Derivatives)
        {
            var state = PortfolioOf(derivative.Fund, derivative.Portfolio);
            state.EquityA += derivative.EquityLoss; // Gains and losses offset (4.3.2.3); a net loss is charged.
            state.Counterparty += derivative.DefaultCharge;
            state.AssetUp += derivative.InterestUpChange ?? 0;
            state.AssetDown += derivative.InterestDownChange ?? 0;
        }
        foreach (var sft in _out.SecuritiesFinancingTransactions)
        {
            var state = PortfolioOf(sft.Fund, sft.Portfolio);
            state.Counterparty += sft.DefaultCharge;
            state.AssetUp += sft.InterestUpChange ?? 0;
            state.AssetDown += sft.InterestDownChange ?? 0;
        }
        foreach (var li in _out.Liabilities)
        {
            var state = PortfolioOf(li.Fund, li.Portfolio);
            state.LiabilityUp += li.InterestUpChange ?? 0;
            state.LiabilityDown += li.InterestDownChange ?? 0;
            state.SpreadLiability += li.MaPrimeChange;
        }
        // A positive other counterparty exposure is charged in "Rest of the fund" of the main
        // fund. A class code from 1 to 7 is rounded to pick a long-term class, so 2.4 selects
        // index 1; any other value charges at "Unrated".
        if (_inputs.Item("OtherCounterpartyExposure") is { } other && other > 0)
        {
            var cls = _inputs.Item("OtherCounterpartyClass") is { } code && code >= 1 && code <= 7
                ? SgRbcItemCatalog.LongTermClasses[(int)Math.Round(code) - 1] : "Unrated";
            Portfolio(_mainFund, "Rest of the fund").Counterparty += other * SgRbcFactors.DefaultFactor(_book, cls).Value;
        }
    }
}
