using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Australia;

/// <summary>
/// The LAGIC calculation: Australia's insurance risk charge and combined stress (LPS 115). Life
/// blocks are stressed for mortality random and future, morbidity random and future, event,
/// longevity, lapse and expense; the aggregation test nets the insurance and asset risk charges.
/// </summary>
internal sealed partial class LagicCalculation
{
    /// <summary>LPS 115 life stresses, each measured one block at a time.</summary>
    private void CalculateLifeInsurance()
    {
        foreach (var row in _out.Liabilities.Where(x => LagicItemCatalog.IsLifeClass(x.Class)).ToList())
        {
            var l = _liabilityInputs[row.LiabilityId];
            var kind = LagicClassifier.ModelKind(l, row.Class);
            // A block with no insurance component terms keeps a row but is not added to
            // _lifeBlocks, so it is in neither the charge nor the combined stress.
            if (kind == LicatModelKind.None)
            {
                row.Status = "Partial";
                row.CoverageNote = "No insurance component terms (ProjectionMode 'Insurance component projection' with a policy count): the LPS 115 "
                    + "stresses are not measured for this block.";
                Issue("Warning", "Insurance risk", l.Id, $"{l.Id} ({l.Name}): no insurance component terms; no LPS 115 insurance risk.");
                continue;
            }

            var rate = LifeRate(l, row.Class, out var rateSource, out var riskFree);
            row.DiscountRate = rate;
            row.DiscountRateSource = rateSource;
            var model = LicatLiabilityModel.Project(_run, l, kind, LicatShock.None, rate, true);
            var scale = ModelScale(l, model, rate);
            row.ModelScale = scale.Scale;
            row.ModelScaleNote = scale.Note;
            // k converts to the reporting currency and applies the scale together. It is reused
            // unchanged when the block is stressed again in the combined stress.
            var k = CanadaCommon.Fx(_run, l.Currency) * (row.ModelScale ?? 1d);
            row.ModelPresentValue = model.PresentValue * k;
            var stresses = Stresses(l, kind, rate, k);
            row.MortalityFuture = stresses.MortalityFuture;
            row.MortalityRandom = stresses.MortalityRandom;
            row.MorbidityFuture = stresses.MorbidityFuture;
            row.MorbidityRandom = stresses.MorbidityRandom;
            row.EventRisk = stresses.Event;
            row.LongevityRisk = stresses.Longevity;
            row.LapseUpRisk = stresses.LapseUp;
            row.LapseDownRisk = stresses.LapseDown;
            row.LapseRisk = stresses.Lapse;
            // The direction is blank when the lapse stress is nil. Ties count as an increase.
            row.LapseDirection = stresses.Lapse <= 0d ? string.Empty
                : stresses.LapseUp >= stresses.LapseDown ? "Increase" : "Decrease";
            row.ExpenseRisk = stresses.Expense;
            row.InsuranceRiskCharge = stresses.Combined.Sum() + stresses.Lapse + stresses.Expense;
            row.CoverageNote = ($"LPS 115 stresses on the block's insurance component projection, discounted at {rate:P2} "
                + $"({rateSource}). {row.CoverageNote}").Trim();
            // This only adds a note; non-proportional treaty terms stay out of the stressed cash
            // flows.
            if (l.InsuranceTerms is { } termsForCoverageNote
                && LicatLiabilityModel.NonProportionalTreaty(termsForCoverageNote))
                row.CoverageNote += $" {termsForCoverageNote.ReinsuranceTreatyType}: non-proportional cover is not "
                    + "deducted from the stressed cash flows.";
            // Blocks are collected before the shareholders' fund filter below, so those rows keep
            // their stresses but drop out of the fund charges and totals.
            _lifeBlocks.Add(new LifeBlock(row, l, kind, rate, riskFree, k, stresses));
        }

        // The shareholders' fund writes no insurance: the general fund has no insurance risk
        // charge (LPS 115), so any block placed there is left out of the charge and of the
        // combined stress.
        var shareholderLifeBlocks = _lifeBlocks.Where(x => LagicItemCatalog.IsShareholdersFund(x.Row.Fund)).ToList();
        if (shareholderLifeBlocks.Count > 0)
        {
            Issue("Warning", "Insurance risk", string.Empty,
                $"{shareholderLifeBlocks.Count} life block(s) in the shareholders' fund: LPS 115 "
                + "has no insurance risk charge for the general fund; they are left out.");
            foreach (var block in shareholderLifeBlocks)
                block.Row.CoverageNote = ($"{block.Row.CoverageNote} In the shareholders' fund: not in the "
                    + "insurance risk charge (LPS 115).").Trim();
            // The removal must come before grouping by fund and before the totals, or these blocks
            // would enter the charge.
            _lifeBlocks.RemoveAll(x => LagicItemCatalog.IsShareholdersFund(x.Row.Fund));
        }

        // The insurance risk charge is built per policyholder fund from that fund's blocks, so
        // the diversification test and the stress path see the fund's own insurance risk, not
        // the whole book's.
        var correlation = LagicFactors.LifeCorrelation(_book);
        foreach (var fund in _lifeBlocks.GroupBy(x => x.Row.Fund, StringComparer.OrdinalIgnoreCase))
        {
            Fund(fund.Key).InsuranceRiskCharge = FundInsuranceRisk(fund.Select(x => x.Stresses), correlation,
                out var combinedStressesLifeFactors);
            // This accumulates across funds; it is the sum of each fund's correlated figure, not
            // one book-wide combination.
            S.LifeCombinedStresses += combinedStressesLifeFactors;
        }

        // These totals are plain sums across funds, with no correlation applied.
        S.LifeMortalityFuture = _lifeBlocks.Sum(x => x.Stresses.MortalityFuture);
        S.LifeMortalityRandom = _lifeBlocks.Sum(x => x.Stresses.MortalityRandom);
        S.LifeMorbidityFuture = _lifeBlocks.Sum(x => x.Stresses.MorbidityFuture);
        S.LifeMorbidityRandom = _lifeBlocks.Sum(x => x.Stresses.MorbidityRandom);
        S.LifeEvent = _lifeBlocks.Sum(x => x.Stresses.Event);
        S.LifeLongevity = _lifeBlocks.Sum(x => x.Stresses.Longevity);
        S.LifeLapse = _lifeBlocks.Sum(x => x.Stresses.Lapse);
        S.LifeExpense = _lifeBlocks.Sum(x => x.Stresses.Expense);
    }

    /// <summary>
    /// A fund's insurance risk charge: its blocks' correlated stresses summed, combined through
    /// the correlation matrix, plus the blocks' lapse and expense stresses.
    /// </summary>
    private static double FundInsuranceRisk(IEnumerable<LifeStresses> blocks, double[,] correlation,
        out double combined)
    {
        var blockStresses = blocks.ToList();
        // The six correlated stresses are summed element by element across blocks before
        // correlation, so blocks within a fund offset fully. Lapse and expense bypass the matrix
        // and add straight on.
        var sum = new double[6];
        foreach (var block in blockStresses)
        {
            var c = block.Combined;
            for (var i = 0; i < 6; i++) sum[i] += c[i];
        }

        combined = LagicFactors.CombineLife(sum, correlation);
        return combined + blockStresses.Sum(x => x.Lapse) + blockStresses.Sum(x => x.Expense);
    }

    /// <summary>LPS 115 life stresses for one block, each on the block's own cash flows.</summary>
    private LifeStresses Stresses(LiabilityInput l, LicatModelKind kind, double rate, double k)
    {
        var terms = l.InsuranceTerms;
        var baseline = LicatLiabilityModel.Project(_run, l, kind, LicatShock.None, rate, true);
        var mr = LagicFactors.MortalityRandom(_book).Value;
        var mf = LagicFactors.MortalityFuture(_book).Value;
        var pandemic = LagicFactors.PandemicMortality(_book).Value;
        // At least one year, so the pandemic addition is never dropped.
        var years = Math.Max(1d, LagicFactors.PandemicYears(_book).Value);
        var longevity = LagicFactors.Longevity(_book).Value;
        var lapse = LagicFactors.Lapse(_book).Value;
        var expense = LagicFactors.Expense(_book).Value;
        // The rate is floored at -99% so the one-year discount factor stays finite and positive.
        var v = 1d / (1d + Math.Max(-0.99d, rate));
        // The pandemic addition is spread over the rounded number of years, each year discounted.
        // For example, years 2 at 5% gives pandemic × (0.9524 + 0.9070).
        var pandemicAdd = pandemic * Enumerable.Range(0, (int)Math.Round(years)).Sum(y => Math.Pow(v, y + 1));

        // A stress is the rise in the block's liability: the stressed present value less the
        // unstressed one, in the reporting currency at the block's scale.
        double stressedValue(LicatShock shock) =>
            (LicatLiabilityModel.Project(_run, l, kind, shock, rate, true).PresentValue - baseline.PresentValue) * k;

        var falseClaims = 0d;
        var morbidity = 0d;
        if (kind == LicatModelKind.Morbidity)
        {
            var morbidityRandom = LagicFactors.MorbidityRandom(_book).Value;
            var morbidityFuture = LagicFactors.MorbidityFuture(_book).Value;
            var termination = LagicFactors.MorbidityTermination(_book).Value;
            // Random morbidity raises incidence in the first projection year only. Future
            // morbidity raises incidence and lowers recovery in every year.
            falseClaims = stressedValue(new LicatShock { Incidence = ageYear => ageYear == 0 ? 1d + morbidityRandom : 1d });
            morbidity = stressedValue(new LicatShock { Incidence = _ => 1d + morbidityFuture, Recovery = _ => 1d - termination });
        }

        var lapseHigh = 0d;
        var lapseLow = 0d;
        // A morbidity block is lapse-stressed only when its terms carry a positive lapse rate.
        // Other kinds are always stressed when terms exist. With no terms, both lapse stresses are
        // zero.
        if (terms is not null && (terms.LapseRate > 0d || kind != LicatModelKind.Morbidity))
        {
            lapseHigh = stressedValue(new LicatShock { Lapse = _ => 1d + lapse });
            lapseLow = stressedValue(new LicatShock { Lapse = _ => 1d - lapse });
        }

        // The projection caps each stressed mortality rate at 1 and sets it to 1 at the maximum
        // age. Random mortality applies in the first year, future mortality in every year.
        var mortalityHigh = stressedValue(new LicatShock { Mortality = year => year == 0 ? 1d + mr : 1d });
        var futureHigh = stressedValue(new LicatShock { Mortality = _ => 1d + mf });
        var pandemicAal = stressedValue(new LicatShock { FirstYearMortalityAddition = pandemicAdd });
        var longevityAal = stressedValue(new LicatShock { Mortality = _ => 1d - longevity });

        return new LifeStresses(
            futureHigh,
            mortalityHigh,
            morbidity,
            falseClaims,
            pandemicAal,
            longevityAal,
            lapseHigh,
            lapseLow,
            stressedValue(new LicatShock { Expense = _ => 1d + expense }));
    }

    /// <summary>
    /// The life discount rate for a block: the LAGIC risk-free curve at the block's
    /// present-value-weighted duration (10 years when unknown), otherwise the run's risk-free
    /// curve, otherwise 3%; the annuity class adds the illiquidity premium.
    /// </summary>
    private double LifeRate(LiabilityInput l, string cls, out string source, out double riskFree)
    {
        var duration = _shared.Liabilities.FirstOrDefault(x =>
            x.Id.Equals(l.Id, StringComparison.OrdinalIgnoreCase))?.PvWeightedDuration ?? 0d;
        // A missing, zero, negative or non-finite duration falls back to 10 years for every curve
        // read below.
        if (duration <= 0d || !double.IsFinite(duration)) duration = 10d;
        var rates = new RegimeCurveSet(_run.RegimeCurves);
        var curve = rates.Curve("LAGIC", l.Currency, "RiskFree");
        if (curve is not null)
        {
            riskFree = curve(duration);
            source = $"LAGIC risk-free curve at the {duration:0.0}-year duration";
        }
        else
        {
            // The run's curve set signals a missing currency with InvalidOperationException. Any
            // other failure propagates.
            try
            {
                riskFree = new CurveSet(_run.Curves, false).Rate(_run.Regime, l.Currency,
                    MimeNo.Models.CurveType.RFR, MimeNo.Models.CurveScenario.Base, duration);
                source = $"the run's risk-free curve at the {duration:0.0}-year duration (no LAGIC curve)";
            }
            catch (InvalidOperationException)
            {
                riskFree = 0.03;
                source = "3.0% (no curve for the currency)";
            }
        }

        var rate = riskFree;
        // Only this exact class string adds the premium. A zero premium leaves both the rate and
        // the source text unchanged.
        if (cls == "Life — annuity")
        {
            var premium = IlliquidityPremium(l.Currency, duration, out var premiumSource);
            if (premium > 0d)
            {
                rate += premium;
                source += $", plus the illiquidity premium {premium:P2} ({premiumSource})";
            }
        }

        return rate;
    }

    /// <summary>
    /// The life illiquidity premium for an annuity: a flat LAGIC-tab override first, otherwise
    /// the LAGIC Discount curve less the RiskFree curve, floored at zero.
    /// </summary>
    private double IlliquidityPremium(string currency, double term, out string source)
    {
        if (_inputs.Item("IlliquidityPremium") is { } item)
        {
            source = "LAGIC tab, IlliquidityPremium";
            // The override is floored at zero and wins even when curves are present.
            return Math.Max(0d, item);
        }

        var rates = new RegimeCurveSet(_run.RegimeCurves);
        if (rates.Curve("LAGIC", currency, "Discount") is { } discount
            && rates.Curve("LAGIC", currency, "RiskFree") is { } riskFree)
        {
            source = "LAGIC Discount curve less the RiskFree curve";
            // The spread is read at the same term as the risk-free rate and is floored at zero, so
            // a discount curve below the risk-free curve adds nothing.
            return Math.Max(0d, discount(term) - riskFree(term));
        }

        source = "none";
        return 0d;
    }

    /// <summary>
    /// The factor on a block's stresses when its liability is valued on supplied or run-off cash
    /// flows while the stresses run on its insurance component terms: the valuation outflows'
    /// present value over the modelled outflows' present value. A block valued on its component
    /// terms is not scaled (1).
    /// </summary>
    private (double Scale, string? Note) ModelScale(LiabilityInput l, LicatProjection model, double rate)
    {
        if (LiabilityCashflowBasis.ValuedOnComponentTerms(_run, l))
            return (1d, "Valued on its insurance component terms: not scaled.");
        List<Cashflow> valuation;
        try
        {
            valuation = SolvencyCalculationEngine.BaseLiabilityCashflows(_run, l);
        }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            return (1d, $"The valuation cash flows could not be read ({ex.Message}): not scaled.");
        }
        // Negative valuation amounts are dropped, so inflows do not reduce the scale. Discounting
        // uses the block's own rate so both present values match.
        var valuationPresentValue = valuation.Sum(x => System.Math.Max(0d, x.Amount)
            * CanadaMath.DiscountFactor(rate, x.TimeYears));
        // The negated comparisons also catch NaN, which falls back to a scale of 1.
        if (!(valuationPresentValue > 1e-9) || !(model.OutflowPresentValue > 1e-9))
            return (1d, "No positive valuation or modelled outflows: not scaled.");
        // For example, valuation outflows worth 1,200 against modelled outflows of 1,000 give a
        // scale of 1.2, which multiplies every stress.
        var scale = valuationPresentValue / model.OutflowPresentValue;
        return (scale,
            $"Valued on its {(CashflowSpecificationTypes.IsExplicit(l.ValuationCashflowSource) ? "supplied" : "run-off")} "
            + $"cash flows: the stresses are scaled by {scale:G4} = present value of those outflows "
            + $"({valuationPresentValue:N0}) ÷ present value of the modelled outflows ({model.OutflowPresentValue:N0}).");
    }

    /// <summary>
    /// LPS 115 combined stress: a supplied adjustment spread across the funds, otherwise each
    /// fund's insurance risk movement at stressed rates times its aggregation diversification factor.
    /// </summary>
    private void CalculateCombinedStress()
    {
        var funds = _funds.Values.ToList();
        foreach (var f in funds)
        {
            // The LPS 100 test uses the unadjusted stressed risk charges; an adjustment added
            // afterwards has no defined correlation, so it is excluded from the test's input.
            var gross = f.InsuranceRiskCharge + f.AssetRiskCharge;
            var benefit = LagicFactors.AggregationBenefit(f.AssetRiskCharge, f.InsuranceRiskCharge,
                LagicFactors.AggregationCorrelation(_book, true, false).Value);
            // A fund with no charges gets a null factor, and both combined stress paths below then
            // treat it as having no diversified weight.
            f.AggregationDiversificationFactor = gross > 1e-9 ? (gross - benefit) / gross : null;
        }

        if (_inputs.Item("CombinedStressAdjustment") is { } supplied)
        {
            // The supplied combined stress covers the whole run's funds; it is spread across the
            // funds in proportion to their own IRC + ARC less the aggregation benefit, so a
            // fund's row is that fund's share and not the whole-book figure on every row.
            var weights = funds.ToDictionary(f => f.Fund, f => Math.Max(0d,
                (f.InsuranceRiskCharge + f.AssetRiskCharge) * (f.AggregationDiversificationFactor ?? 0d)),
                StringComparer.OrdinalIgnoreCase);
            var totalWeight = weights.Values.Sum();
            foreach (var f in funds)
            {
                // The supplied figure is floored at zero before spreading. For example, 1,000
                // across weights of 300 and 100 gives 750 and 250.
                f.CombinedStressAdjustment = totalWeight > 1e-9
                    ? Math.Max(0d, supplied) * weights[f.Fund] / totalWeight : 0d;
                f.CombinedStressSource = "LAGIC tab, CombinedStressAdjustment, "
                    + "spread by IRC + ARC − aggregation benefit";
            }
            // When no fund carries positive weight, the loop above sets every fund to zero, and
            // the whole supplied figure goes to the default fund instead. A supplied figure of
            // zero or less leaves every fund at zero.
            if (totalWeight <= 1e-9 && supplied > 0d)
            {
                Fund(DefaultFund).CombinedStressAdjustment = supplied;
                Fund(DefaultFund).CombinedStressSource = "LAGIC tab, CombinedStressAdjustment";
            }
            return;
        }

        // The block-level stresses at the stressed rates aggregate through their own correlation
        // matrix into the stressed IRC, whose excess over the unstressed IRC times the fund's
        // ADF is the fund's combined stress.
        var correlation = LagicFactors.LifeCorrelation(_book);
        foreach (var f in funds)
        {
            var blocks = _lifeBlocks.Where(x => x.Row.Fund.Equals(f.Fund, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The shareholders' fund is also checked here, although its blocks were already
            // removed from _lifeBlocks. A fund with no life blocks, or with a null ADF, gets no
            // combined stress, and its adjustment is not written.
            if (f.IsShareholdersFund || blocks.Count == 0 || f.AggregationDiversificationFactor is not { } ratio)
            {
                f.CombinedStressSource = f.IsShareholdersFund
                    ? "Shareholders' fund: no insurance stresses" : "No insurance stresses measured: 0";
                continue;
            }

            // The rate shifts are taken at the fund's ADF times its ARC over its summed asset
            // stresses; the diversification test above keeps the unadjusted charges.
            var assetScale = f.AssetStressesSum > 1e-9 ? f.AssetRiskCharge / f.AssetStressesSum : 0d;
            var shareOfBook = ratio * assetScale;
            // Without an entry for the fund, picked is the default value, so both the rate and the
            // statutory direction fall back to down.
            var ratesUp = _directions.TryGetValue(f.Fund, out var picked) && picked.RealInterestUp;
            var statutoryUp = picked.InflationUp;
            var combinedStresses = new List<LifeStresses>();
            foreach (var block in blocks)
            {
                // Each block is stressed again at its own rate moved by the fund's scaled real
                // interest and inflation shifts; an inflation-linked block takes no inflation shift.
                var scaledShift = LagicFactors.RealInterestShift(_book, true, block.RiskFreeRate, ratesUp);
                var scaledInflationShift = block.Row.InflationLinked ? 0d
                    : LagicFactors.InflationShift(_book, true, block.RiskFreeRate, statutoryUp);
                // The shift moves the block's own discount rate, not its risk-free rate. It is
                // scaled by shareOfBook, so a fund with no asset stresses has a zero shift and
                // stresses again at its unshocked rate.
                var stresses = Stresses(block.Input, block.Kind, block.Rate + shareOfBook
                    * ((ratesUp ? scaledShift : -scaledShift)
                    + (statutoryUp ? scaledInflationShift : -scaledInflationShift)), block.Scale);
                block.Row.StressedRateInsuranceRisk = stresses.Combined.Sum() + stresses.Lapse + stresses.Expense;
                combinedStresses.Add(stresses);
            }

            var stressedIrc = FundInsuranceRisk(combinedStresses, correlation, out _);
            // A stressed charge below the unstressed one gives zero, never a negative combined
            // stress.
            f.CombinedStressAdjustment = ratio * Math.Max(0d, stressedIrc - f.InsuranceRiskCharge);
            f.CombinedStressSource = $"ADF {ratio:0.0000} × max(0, IRC at the scenario's rates "
                + $"{stressedIrc:N0} − IRC {f.InsuranceRiskCharge:N0}); "
                + $"asset stresses scaled by ADF × {assetScale:0.0000}";
        }
    }
}
