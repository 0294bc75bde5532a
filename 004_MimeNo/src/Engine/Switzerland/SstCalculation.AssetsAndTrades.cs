/*
 * Turns asset, fund, derivative, financing and other-liability positions into the inputs of the
 * SST market and credit risk model. Fixed-income assets become a 51-slot vector of cash flows
 * indexed by whole year, in millions of the row currency. Funds are split by look-through
 * constituent. Other assets, trades and liabilities add delta terms and revaluation entries, and
 * trades also add counterparty exposure to the Basel positions. Every method writes into state
 * shared across the class (positions, `_deltaRevaluation`, the EFR totals, `_out`), and forward
 * rows take their numbers from the shared `_nextRow` counter.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

internal sealed partial class SstCalculation
{
    /// <summary>
    /// Builds the row's cash-flow vector from the revaluation cash flows, or from one synthetic
    /// flow when there are none, and then records it. Nothing is added when neither the market
    /// value nor any cash flow is positive.
    /// </summary>
    private void FixedIncome(Position p, SstAssetResult row, AssetInput asset, AssetResult result, SstAssetProfile profile, CurveSet? pricing)
    {
        string ccy = profile.RowCurrency;
        // Turns an amount in the asset currency into millions of the row currency, so the cash
        // flows match `mv`. For example, with RepPer values of 1.1 and 1.0, a flow of 2,000,000
        // becomes 2.2.
        double fx = RepPer(asset.Currency) / RepPer(ccy) / 1_000_000.0;
        List<Cashflow>? cashflows = null;
        // Only this exact asset class text counts as a deposit, ignoring case. A null class is
        // read as empty and so is not a deposit.
        bool deposit = (asset.AssetClass ?? string.Empty).Equals("Cash / deposit", StringComparison.OrdinalIgnoreCase);
        if (!deposit)
        {
            try
            {
                // Deposits skip this call entirely and go straight to the single-flow fallback
                // below.
                cashflows = SolvencyCalculationEngine.AssetCashflowsForRevaluation(_run, asset, pricing, result.SolvedValuationSpread);
            }
            catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
            {
                // Only regime calculation failures are caught, and `cashflows` stays null so the
                // fallback applies. Any other exception propagates.
                Note(row, $"The cash flows could not be generated ({ex.Message}).");
            }
        }

        double mv = MioIn(ccy, result.BaseValue);
        double[]? cf = null;
        // The model takes only positive amounts: a negative cash flow is left out.
        if (cashflows != null && cashflows.Count > 0 && cashflows.Any(x => x.Amount > 0))
        {
            // The negative sum is below zero only when at least one negative flow exists, so the
            // note appears only then.
            if (cashflows.Where(x => x.Amount < 0).Sum(x => x.Amount) < 0)
            {
                Note(row, "Negative cash flows are left out of the Fixed Income row (the template takes non-negative cash flows).");
            }
            cf = Bucket(ccy, cashflows.Where(x => x.Amount > 0).Select(x => (x.TimeYears, x.Amount * fx)));
        }

        if (cf == null)
        {
            // Deposits go to year 1. Otherwise the rounded modified duration is used, else the
            // maturity, else 1, clamped to 1..50. Math.Round rounds halves to even, so a duration
            // of 2.5 gives 2 and 7.6 gives 8; a maturity of 63 gives 50.
            int year = deposit ? 1 : (int)Math.Clamp(Math.Round(result.ModifiedDuration > 0 ? result.ModifiedDuration : (SstClassifier.MaturityOf(_run, asset) ?? 1)), 1, 50);
            cf = new double[51];
            // Dividing by the discount factor makes the flow discount back to `mv`. For example,
            // mv 10 with a factor of 0.9 gives 11.11. Slot 0 stays unused.
            cf[year] = mv / ModelDf(ccy, year);
            Note(row, deposit
                ? $"Deposit: one cash flow at one year on the {ccy} {profile.SpreadClass} row — Model assumption — a reading of the standard model or a choice it leaves to the insurer; override on the SST tab."
                : $"No cash flows: one cash flow at the {year:0}-year duration with the present value of the market value — Model assumption — a reading of the standard model or a choice it leaves to the insurer; override on the SST tab.");
        }

        // Returning here leaves `SstValue`, `Duration` and `_cashflows` unset for this position.
        if (mv <= 0 || cf.All(x => x <= 0))
        {
            Note(row, "No positive value: not in the Fixed Income rows.");
            return;
        }
        AddFixedIncome(p, ccy, profile.SpreadClass, mv, cf);
        // The EFR amount is in base-currency millions, while the fixed-income row uses the
        // row-currency amount `mv`.
        AddEfr(profile.EfrClass, Mio(result.BaseValue));
        row.SstValue = result.BaseValue;
        row.Duration = Duration(ccy, cf);
        // Keeps the row currency, the cash-flow vector and the market value per position.
        _cashflows[p] = (ccy, cf, mv);
    }

    /// <summary>The present-value-weighted mean time of a row's cash flows, discounted with the
    /// model's discount factors for the row currency; zero where the present value is not positive.</summary>
    private double Duration(string rowCurrency, double[] cf)
    {
        // `wsum` is the discounted value and `pv` the time-weighted sum, despite the names. For
        // example, flows of 10 at year 2 (factor 0.9) and 10 at year 5 (factor 0.8) give terms 9
        // and 8, so 58 / 17 = 3.41 years.
        double wsum = 0, pv = 0;
        // Slot 0 is skipped, so the array must hold at least 51 entries.
        for (int t = 1; t <= 50; t++)
        {
            double term = cf[t] * ModelDf(rowCurrency, t);
            wsum += term;
            pv += t * term;
        }
        return wsum > 0 ? pv / wsum : 0;
    }

    // A fund: its look-through exposures flow through — equity and real estate constituents as
    // asset prices, debt constituents as one cash flow at their term in their own currency, the
    // unmatched remainder as the fund's equity. Coverage is stated.
    private void LookThrough(Position p, SstAssetResult row, AssetInput asset, AssetResult result)
    {
        List<FundLookThroughExposure> exposures = result.LookThroughExposures;
        double covered = 0;
        foreach (FundLookThroughExposure constituent in exposures)
        {
            // Zero or non-finite constituents are skipped and do not count toward coverage, so
            // their value ends up in the residual.
            if (!double.IsFinite(constituent.BaseValue) || constituent.BaseValue == 0) continue;
            SstAssetProfile c = SstClassifier.ClassifyConstituent(constituent, _sst);
            covered += constituent.BaseValue;
            double v = Mio(constituent.BaseValue);
            if (c.Treatment == "Fixed income")
            {
                // The cast truncates, so a term of 7.9 lands in year 7. A missing term gives year
                // 1.
                int year = (int)(c.Term ?? 1);
                double mvOut = MioIn(c.RowCurrency, constituent.BaseValue);
                double[] cf = new double[51];
                cf[year] = mvOut / ModelDf(c.RowCurrency, year);
                // A negative constituent goes to a government row where the template has one.
                bool negative = constituent.BaseValue < 0;
                // JPY uses its AAA row as the government row; every other currency uses GOVI. The
                // choice applies only to negative constituents whose currency has that row in the
                // template.
                string goType = c.RowCurrency == "JPY" ? "AAA" : "GOVI";
                AddFixedIncome(p, c.RowCurrency, negative && SstItemCatalog.IsTemplateRow(c.RowCurrency, goType) ? goType : c.SpreadClass, mvOut, cf);
                AddEfr(negative ? "Government" : c.EfrClass, v);
                // Only positive one-factor constituents get a `_merton` entry, and that entry
                // shares the same cash-flow array.
                if (!negative && c.CreditModel == "One-factor")
                {
                    _merton.Add(new MertonPosition { Position = p, Counterparty = c.CounterpartyId, ExposureClass = c.RatingClass, PositionClass = c.PositionClass, Migration = c.Migration, Currency = c.RowCurrency, MarketValue = mvOut, Cf = cf });
                }
            }
            else
            {
                // Equity, real estate and any other non-fixed-income treatment enter as asset
                // prices under the classifier's label.
                AddAssetPrice(p, c.Label, c.RowCurrency, MioIn(c.RowCurrency, constituent.BaseValue));
                AddEfr(c.EfrClass, v);
            }
        }
        // `residual` is the fund value that the constituents do not cover.
        double residual = result.BaseValue - covered;
        // A residual above 1% of the fund value becomes equity. For a fund of 100, covered 98.5
        // leaves 1.5, which is added; covered 99.5 leaves 0.5, which is dropped.
        if (Math.Abs(residual) > 0.01 * Math.Abs(result.BaseValue))
        {
            string ccy = SstFactors.RowCurrency(asset.Currency);
            AddAssetPrice(p, "equity", ccy, MioIn(ccy, residual));
            AddEfr("Equity", Mio(residual));
            Note(row, $"Look-through covers {covered / result.BaseValue:P0}: the rest as {ccy} equity — Model assumption — a reading of the standard model or a choice it leaves to the insurer; override on the SST tab.");
        }
        Note(row, $"Fund looked through to {exposures.Count} constituent(s) (Marktrisiko Table 3; equities and real estate as asset prices, debt as one cash flow at its duration).");
    }

    // A directly modelled asset: rate sensitivity by revaluation, the spread sensitivity only
    // where there is a spread band, and the FX slot in the position's currency.
    private void DeltaAsset(Position p, SstAssetResult row, AssetInput asset, AssetResult result, SstAssetProfile profile)
    {
        // Base-currency millions are used for every delta term of this asset.
        double mv = Mio(result.BaseValue); // Mio.
        // Sign 1 marks an asset; other liabilities use -1.
        if (Engine.Canada.CanadaInterestRevaluation.AssetIsInterestSensitive(asset))
            _deltaRevaluation.Add(("Asset", asset.Id, asset.Currency, 1));
        string? fx = FxDeltaName(asset.Currency);
        if (fx != null) AddDelta(p, fx, mv);
        // The spread term applies when a credit model is set, or when the asset class mentions
        // "bond" in any case.
        bool spread = profile.CreditModel != "None" || (asset.AssetClass ?? string.Empty).Contains("bond", StringComparison.OrdinalIgnoreCase);
        // The spread-risk duration is preferred, then the modified duration; 0 switches the spread
        // term off.
        double dur = result.SpreadRiskDuration > 0 ? result.SpreadRiskDuration : (result.ModifiedDuration > 0 ? result.ModifiedDuration : 0);
        if (spread && dur > 0 && profile.SpreadClass.Length > 0)
        {
            // The first band matching the row currency and spread class supplies the factor name
            // and its scale.
            SstRow? band = _model.Table("marketRiskFactorsSpread").FirstOrDefault(r =>
                r.Text("currency") == profile.RowCurrency && r.Text("rating") == profile.SpreadClass);
            // The sensitivity is -duration × value × scale. For example, 5 years × 20 × 0.01 gives
            // -1.
            if (band != null && band.Num("scale") != 0)
                AddDelta(p, band.Text("name"), -dur * mv * band.Num("scale"));
        }
        AddEfr("None", mv);
        // Adds this asset's value to a running "Delta" total, alongside the EFR entry under
        // "None".
        _efrExposure["Delta"] = _efrExposure.GetValueOrDefault("Delta") + mv;
        Note(row, "Delta terms: the rate sensitivities by revaluation of the shared pricing in the 2Y / 10Y / 30Y bands"
            + (spread && dur > 0 ? $", the spread sensitivity at the {dur:0.0}-year spread duration" : string.Empty)
            + (FxDeltaName(asset.Currency) != null ? " and the exchange rate risk" : string.Empty) + " (Marktrisiko §3.3).");
    }

    // Derivatives and financing trades: each is valued by its stated treatment — the FX forwards
    // in the Forwards table (Marktrisiko §3.2.3), otherwise the delta terms (Table 1, Table 5),
    // or left out — and its counterparty exposure goes to the Basel positions.
    private void PrepareTrades()
    {
        // Results whose id has no matching input are skipped.
        Dictionary<string, DerivativeInput> inputs = CanadaCommon.ById(_run.Derivatives, x => x.Id);
        foreach (DerivativeResult d in _shared.Derivatives)
        {
            if (!inputs.TryGetValue(d.Id, out DerivativeInput? input)) continue;
            _tradeLines.TryGetValue(input.Id, out SstTradeLineInput? line);
            double mv = Mio(d.BaseValue);
            // A positive value adds to total assets; a negative one adds its absolute value to
            // derivative liabilities.
            if (mv > 0) _assetsTotal += mv; else _derivativeLiabilities += -mv;
            Position p = NewPosition("Derivative", input.Id);
            string treatment = SstItemCatalog.NormalizeTradeTreatment(line?.Treatment);
            // The forward terms are computed even when a treatment is stated, so that a stated
            // Forward can be checked.
            ForwardTerms? forward = FxForwardTerms(input);
            (string Treatment, string Source) chosen = treatment.Length > 0
                ? (treatment, "Derivatives tab, SST_Treatment")
                : forward != null
                    ? ("Forward", "FX forward with one leg in the SST currency: the Forwards table (Marktrisiko §3.2.3)")
                    : ("Delta", "Derivative: the delta terms (Marktrisiko Table 1, Table 5)");
            // A stated Forward without valid forward terms falls back to Delta with a warning,
            // while the stated source is kept.
            if (chosen.Treatment == "Forward" && forward == null)
            {
                Issue("Warning", "Forwards", input.Id, $"{input.Id}: SST_Treatment Forward needs an FX forward with one leg in {_sst} and one in another currency; it is valued in the delta terms.");
                chosen.Treatment = "Delta";
            }
            var result = new SstTradeResult
            {
                TradeId = input.Id, Name = input.Name, TradeKind = "Derivative", TradeType = input.DerivativeType,
                Treatment = chosen.Treatment, TreatmentSource = chosen.Source, MarketValue = d.BaseValue
            };
            _tradeResults[input.Id] = result;
            _out.Trades.Add(result);
            if (chosen.Treatment == "Forward" && forward != null)
            {
                // Each forward takes the next shared row number, which the piece key below refers
                // to.
                var forwardRow = new SstRow { RowNumber = _nextRow++ };
                forwardRow["time"] = (double)forward.Time;
                forwardRow["nominal"] = forward.Nominal;
                forwardRow["rate"] = forward.Rate;
                forwardRow["foreign"] = forward.Foreign;
                forwardRow["position"] = forward.Long ? "long" : "short";
                _fxForwardRows.Add((forwardRow, p));
                // Links the position to its forward row with weight 1.
                p.Pieces.Add(($"FX|{forwardRow.RowNumber}", 1));
                result.CoverageNote = $"FX forward: {(forward.Long ? "buys" : "sells")} {forward.Nominal:0.####} Mio. {forward.Foreign} at {forward.Rate:0.######} {_sst} in year {forward.Time} (Marktrisiko §3.2.3; the maturity is rounded to whole years, at least 1).";
            }
            else if (chosen.Treatment == "Delta") DeltaDerivative(p, result, input, d);
            else result.CoverageNote = "Not in the market risk model.";
            // Counterparty credit is computed for every treatment, including trades left out of
            // the market risk model.
            DerivativeCredit(p, result, input, d, line);
        }

        Dictionary<string, SecuritiesFinancingTransactionInput> sfts = CanadaCommon.ById(_run.SecuritiesFinancingTransactions, x => x.Id);
        foreach (SecuritiesFinancingTransactionResult s in _shared.SecuritiesFinancingTransactions)
        {
            if (!sfts.TryGetValue(s.Id, out SecuritiesFinancingTransactionInput? input)) continue;
            _tradeLines.TryGetValue(input.Id, out SstTradeLineInput? line);
            double mv = Mio(s.BaseValue);
            if (mv > 0) _assetsTotal += mv; else _derivativeLiabilities += -mv;
            Position p = NewPosition("Securities financing", input.Id);
            string st = SstItemCatalog.NormalizeTradeTreatment(line?.Treatment);
            // Financing trades cannot be forwards, so a stated Forward, like no stated treatment,
            // becomes Delta.
            string chosen = st.Length > 0 && st != "Forward" ? st : "Delta";
            var result = new SstTradeResult
            {
                TradeId = input.Id, Name = input.Name, TradeKind = "Securities financing", TradeType = input.TransactionType,
                Treatment = chosen, TreatmentSource = st.Length > 0 ? "Securities Financing tab, SST_Treatment" : "Financing trade: the cash legs in the delta terms", MarketValue = s.BaseValue
            };
            _tradeResults[input.Id] = result;
            _out.Trades.Add(result);
            if (chosen == "Delta")
            {
                _deltaRevaluation.Add(("Securities financing", input.Id, input.Currency, 1));
                string? fxLeg = FxDeltaName(input.Currency);
                if (fxLeg != null) AddDelta(p, fxLeg, mv);
                result.CoverageNote = "Delta terms: rate sensitivity by revaluation" + (FxDeltaName(input.Currency) != null ? " and the exchange rate risk." : ".");
            }
            var (catInt, catLab) = TradeRatingClass(line, input.IcsCredit?.RatingCategory, input.CounterpartyCqs);
            // Only the second item of the regime exposure is used as the credit exposure.
            double exposure = SecuritiesFinancingTransactionEngine.RegimeExposure(s, line?.Collateral).Item2;
            // A stated risk weight counts only when it is not negative; otherwise the corporate
            // weight for the rating class applies, where class 0 is unrated.
            double riskWeight = line?.RiskWeight is { } basel && basel >= 0 ? basel : SstFactors.CorporateRiskWeight(_book, catInt);
            result.CounterpartyClass = catInt;
            result.CreditExposure = exposure;
            result.RiskWeight = riskWeight;
            result.RiskWeightedExposure = exposure * riskWeight;
            if (exposure > 0) _basel.Add(new BaselPosition(p, $"Financing {input.Id}", "A.6.1", Mio(exposure), riskWeight, false, $"Counterparty class {catInt} ({catLab})"));
        }
    }

    private record ForwardTerms(int Time, double Nominal, double Rate, string Foreign, bool Long);

    /// <summary>Marktrisiko §3.2.3: the terms of an FX forward with one leg in the SST currency
    /// and one in another currency; null for any other trade.</summary>
    private ForwardTerms? FxForwardTerms(DerivativeInput d)
    {
        // Credit and broader derivatives never count as FX forwards.
        if (d.IsCreditDerivative || d.IsBroaderDerivative) return null;
        string type = (d.DerivativeType ?? string.Empty).ToUpperInvariant();
        // The type must mention FX, CURRENCY or FORWARD, and any SWAP other than "FX SWAP" is
        // rejected. For example, "CURRENCY SWAP" returns null while "FX SWAP" passes.
        if (!type.Contains("FX", StringComparison.Ordinal) && !type.Contains("CURRENCY", StringComparison.Ordinal) && !type.Contains("FORWARD", StringComparison.Ordinal)) return null;
        if (type.Contains("SWAP", StringComparison.Ordinal) && !type.Contains("FX SWAP", StringComparison.Ordinal)) return null;
        DerivativeLegInput? sst = null, other = null;
        // A leg in the SST currency becomes `sst` and the other becomes `other`. If both legs are
        // in the SST currency, `other` stays null; if neither is, `sst` stays null, and either
        // case returns null.
        foreach (DerivativeLegInput leg in new[] { d.Leg1, d.Leg2 })
        {
            if (string.Equals(leg.Currency, _sst, StringComparison.OrdinalIgnoreCase)) sst = leg;
            else other = leg;
        }
        if (sst == null || other == null || other.Notional == 0) return null;
        string foreign = SstFactors.RowCurrency(other.Currency);
        // The mapping to a row currency can map the foreign currency back onto the SST currency,
        // which also returns null.
        if (foreign == _sst) return null;
        // The maturity is rounded to whole years and clamped to 1..50.
        int time = Math.Clamp((int)Math.Round(CanadaCommon.MaturityYears(_run, d.MaturityDate, d.MaturityYears)), 1, 50);
        // The foreign nominal is in millions of the foreign row currency, and `Rate` is SST
        // millions per foreign million. For example, 5,000,000 foreign against 4,500,000 SST with
        // equal RepPer gives a nominal of 5 and a rate of 0.9. `Long` means the foreign leg's sign
        // is positive.
        double nominal = Math.Abs(other.Notional) * RepPer(other.Currency) / RepPer(foreign) / 1_000_000.0;
        double sstNominal = Math.Abs(sst.Notional) / 1_000_000.0;
        return new ForwardTerms(time, nominal, sstNominal / nominal, foreign, other.Sign > 0);
    }

    private void DeltaDerivative(Position p, SstTradeResult trade, DerivativeInput d, DerivativeResult result)
    {
        var notes = new List<string>();
        // Adds one revaluation entry per distinct non-blank currency, ignoring case, or a single
        // `_rep` entry when the trade lists none.
        if (Engine.Canada.CanadaInterestRevaluation.DerivativeIsInterestSensitive(d))
        {
            // Every currency the trade carries.
            foreach (string leg in Engine.Canada.CanadaInterestRevaluation.DerivativeCurrencies(d).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).DefaultIfEmpty(_rep))
                _deltaRevaluation.Add(("Derivative", d.Id, leg, 1));
            notes.Add("rate sensitivity by revaluation");
        }
        // Currency exposures, by their currency (Marktrisiko §3.3).
        if (result.CurrencyExposures.Count > 0)
        {
            foreach (DerivativeCurrencyExposure e in result.CurrencyExposures)
            {
                string? ccy = FxDeltaName(e.Currency);
                if (ccy != null) AddDelta(p, ccy, Mio(e.BaseCurrencyExposure));
            }
            notes.Add("exchange rate risk of its currency exposures");
        }
        else
        {
            string? ccy = FxDeltaName(Engine.Canada.CanadaInterestRevaluation.DerivativeCurrencies(d).FirstOrDefault() ?? _sst);
            if (ccy != null) { AddDelta(p, ccy, Mio(result.BaseValue)); notes.Add("exchange rate risk of its value"); }
        }
        // Equity options: the underlying as a delta on its index, the gamma and the vega.
        if (CanadaCommon.AddOnCategory(d) == "Equity" && double.IsFinite(result.UnderlyingDeltaExposureBase) && result.UnderlyingDeltaExposureBase != 0)
        {
            // Maps the underlying's row currency to an index name; every other currency goes to
            // MSCI EMU.
            string index = SstFactors.RowCurrency(d.BroaderTerms.UnderlyingCurrency) switch { "CHF" => "MSCI CH", "GBP" => "MSCI UK", "USD" => "MSCI US", "JPY" => "MSCI JP", _ => "MSCI EMU" };
            AddDelta(p, index, Mio(result.UnderlyingDeltaExposureBase));
            notes.Add($"equity delta on {index}");
            double spot = d.BroaderTerms.UnderlyingSpot;
            if (double.IsFinite(result.OptionGamma) && result.OptionGamma != 0 && spot > 0 && result.OptionDelta != 0)
                AddGamma(p, index, Mio(result.OptionGamma * spot * spot * result.UnderlyingDeltaExposureBase / (result.OptionDelta * spot)));
            if (double.IsFinite(result.OptionVega) && result.OptionVega != 0 && d.BroaderTerms.Volatility > 0)
            {
                // The vega times the volatility is placed as a delta on the VIX factor.
                AddDelta(p, "VIX", Mio(result.OptionVega * d.BroaderTerms.Volatility));
                notes.Add("vega on the VIX factor (vega × volatility per unit of the log volatility)");
            }
        }
        else if ((d.BroaderTerms.UnderlyingRiskType ?? string.Empty).Contains("Property", StringComparison.OrdinalIgnoreCase) && result.UnderlyingDeltaExposureBase != 0)
        {
            AddDelta(p, "Rued Blass", Mio(result.UnderlyingDeltaExposureBase));
            notes.Add("property delta on Rued Blass");
        }
        if (d.IsCreditDerivative) notes.Add("the CDS spread sensitivity is not modelled");
        trade.CoverageNote = "Delta terms: " + (notes.Count == 0 ? "no modelled sensitivity" : string.Join("; ", notes)) + " (Marktrisiko §3.3).";
    }

    /// <summary>The counterparty rating class: the stated class, else the ICS rating category
    /// (1 to 7), else the class of the credit quality step; unrated is class 0.</summary>
    private static (int Class, string Label) TradeRatingClass(SstTradeLineInput? line, int? icsCategory, int? cqs = null)
    {
        // The precedence is the stated class, then an ICS category in 1..7, then the credit
        // quality step; each is used only when it yields a class above 0.
        int stated = SstItemCatalog.NormalizeRatingClass(line?.CounterpartyRatingClass);
        if (stated > 0)
            return (stated, $"Derivative / financing details, SST_CounterpartyRatingClass ({line!.CounterpartyRatingClass!.Trim()})");
        if (icsCategory is >= 1 and <= 7)
            return (icsCategory.Value, $"ICS rating category {icsCategory} of the counterparty");
        if (cqs is { } step)
        {
            int fromCqs = SstItemCatalog.RatingClassOfCqs(step);
            if (fromCqs > 0) return (fromCqs, $"Counterparty credit quality step {step}");
        }
        // Class 0 means unrated.
        return (0, "No counterparty rating: unrated (100%)");
    }

    /// <summary>Counterparty credit risk of a derivative: the positive replacement cost plus the
    /// notional add-on by category and maturity (none where the trade is exempt), less collateral,
    /// at the stated risk weight, else the cleared or the corporate one.</summary>
    private void DerivativeCredit(Position p, SstTradeResult trade, DerivativeInput d, DerivativeResult result, SstTradeLineInput? line)
    {
        // No credit quality step is passed here, so a derivative's class comes only from the
        // stated class or the ICS category.
        var (catInt, catLab) = TradeRatingClass(line, d.IcsCredit?.RatingCategory);
        // Class 0 is stored as null.
        trade.CounterpartyClass = catInt > 0 ? catInt : null;
        double years = CanadaCommon.ExposureMaturityYears(_run, d);
        string category = CanadaCommon.AddOnCategory(d);
        string factorClass = category switch { "InterestRate" => "Interest rate", "FxGold" => "Currency", "Equity" => "Equity", _ => "Other" };
        string? exemption = CanadaCommon.AddOnExemption(d);
        // An exempt trade carries no add-on.
        double factor = exemption == null ? SstFactors.DerivativeAddOn(_book, factorClass, years) : 0;
        double notional = CanadaCommon.Notional(_run, d);
        // Stated collateral is used when finite, with a negative value read as 0. Otherwise
        // eligible ICS collateral is used after its haircut, clamped to 0..1, so a value of 10
        // with a 0.2 haircut gives 8; else 0.
        double collateral = line?.Collateral is { } c && double.IsFinite(c) ? Math.Max(0, c)
            : d.IcsCredit?.CollateralEligible == true && d.IcsCredit.CollateralValueBase is { } v ? Math.Max(0, v * (1 - Math.Clamp(d.IcsCredit.CollateralHaircut ?? 0, 0, 1))) : 0;
        // For example, a value of -5, a notional of 100, a factor of 0.05 and collateral of 2 give
        // 0 + 5 - 2 = 3. The outer Max keeps the exposure from falling below 0.
        double exposure = Math.Max(0, Math.Max(0, result.BaseValue) + notional * factor - collateral);
        // The precedence is a non-negative stated weight, then the cleared weight for centrally
        // cleared trades, then the corporate weight for the rating class.
        double riskWeight = line?.RiskWeight is { } rw && rw >= 0 ? rw : CanadaCommon.CentrallyCleared(d) ? SstFactors.ClearedRiskWeight(_book) : SstFactors.CorporateRiskWeight(_book, catInt);
        trade.CreditExposure = exposure;
        trade.RiskWeight = riskWeight;
        trade.RiskWeightedExposure = exposure * riskWeight;
        if (exposure > 0)
        {
            // Cleared trades go to item B.7.2 and all others to A.6.1.
            _basel.Add(new BaselPosition(p, $"Derivative {d.Id}", CanadaCommon.CentrallyCleared(d) ? "B.7.2" : "A.6.1", Mio(exposure), riskWeight, false, $"{(exemption == null ? $"Replacement cost + notional × {factor:P1} add-on ({factorClass}, {years:0.#} years) less collateral" : $"Replacement cost less collateral ({exemption.TrimEnd('.')})")}; counterparty {(catInt > 0 ? $"class {catInt}" : "unrated")} ({catLab})"));
        }
    }

    /// <summary>
    /// Assigns each other liability to a balance-sheet line and sums its value per line. It also
    /// records the liability as a result and, unless it is excluded, adds its negative-signed delta
    /// terms.
    /// </summary>
    private void PrepareOtherLiabilities()
    {
        foreach (OtherLiabilityInput o in _run.OtherLiabilities)
        {
            _otherLines.TryGetValue(o.Id, out SstOtherLiabilityLineInput? line);
            // Converts the amount into the base currency before taking millions.
            double mv = o.Amount * CanadaCommon.Fx(_run, o.Currency); // base currency
            double v = Mio(mv);

            string bs = SstItemCatalog.NormalizeBalanceSheetLine(line?.BalanceSheetLine);
            string bsSource = bs.Length > 0 ? "Other Liabilities tab, SST_BalanceSheetLine" : string.Empty;
            // Without a recognised stated line, the line and its source come from the name and
            // category.
            if (bs.Length == 0) (bs, bsSource) = DefaultBalanceSheetLine(o);
            // Sums base-currency millions per balance-sheet line.
            _otherLiabilityLines[bs] = _otherLiabilityLines.GetValueOrDefault(bs) + v;

            string treatment = SstItemCatalog.NormalizeTradeTreatment(line?.Treatment);
            // Only Exclude is honoured; every other treatment, including none, becomes Delta.
            string chosen = treatment == "Exclude" ? "Exclude" : "Delta"; // Forward needs an FX forward instrument
            Position p = NewPosition("Other liability", o.Id);
            var result = new SstLiabilityResult
            {
                LiabilityId = o.Id, Name = o.Name, LiabilityKind = "Other liability", LiabilityClass = o.Category,
                Business = bs, BusinessSource = bsSource, Currency = o.Currency, RowCurrency = SstFactors.RowCurrency(o.Currency),
                SharedBestEstimate = mv, SstBestEstimate = mv,
                // Own credit spread is not modelled.
                Status = "Not applicable"
            };
            if (chosen == "Delta")
            {
                if (Engine.Bermuda.BermudaBscrEngine.OtherLiabilityLikelyInterestSensitive(o))
                    _deltaRevaluation.Add(("Other liability", o.Id, o.Currency, -1));
                string? fxLeg = FxDeltaName(o.Currency);
                // The FX delta is the negated value, because this is a liability.
                if (fxLeg != null) AddDelta(p, fxLeg, -v);
                result.CoverageNote = $"Balance sheet: {bs}. Delta terms: rate sensitivity of an interest-bearing liability" + (FxDeltaName(o.Currency) != null ? " and the exchange rate risk." : ".") + " Own credit spread not modelled.";
            }
            else result.CoverageNote = $"Balance sheet: {bs}. Not in the market risk model (SST_Treatment Exclude).";
            _out.Liabilities.Add(result);
        }
    }

    /// <summary>Without a stated line, the balance-sheet line is inferred from the liability's
    /// name and category; anything not recognised goes to Other.</summary>
    private static (string Bs, string Source) DefaultBalanceSheetLine(OtherLiabilityInput o)
    {
        // Padding with spaces and lowercasing lets substrings match anywhere in the name or
        // category.
        string text = $" {o.Name} {o.Category} ".ToLowerInvariant();
        // The checks run in order, so the first match wins. "Subordinated loan" gives
        // Subordinated, while "deposit note" gives Bonds because "note" is checked before
        // "deposit".
        if (new[] { "subordinat", "hybrid", "tier 2", "tier2" }.Any(text.Contains)) return ("Subordinated", "Inferred from the name: subordinated debt");
        if (new[] { "bond", "note", "loan", "debt", "borrowing", "senior" }.Any(text.Contains)) return ("Bonds", "Inferred from the name: interest-bearing liability");
        if (new[] { "deposit" }.Any(text.Contains)) return ("Deposits", "Inferred from the name: deposits retained");
        if (new[] { "pension", "provision" }.Any(text.Contains)) return ("Non-technical provisions", "Inferred from the name: non-technical provision");
        if (new[] { "accru", "deferred income" }.Any(text.Contains)) return ("Accrued", "Inferred from the name: accrued");
        return ("Other", "Other liability");
    }
}
