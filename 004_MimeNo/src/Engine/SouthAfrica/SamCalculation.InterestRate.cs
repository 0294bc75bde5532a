using MimeNo;
using MimeNo.Engine.Canada;
using MimeNo.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.SouthAfrica;

sealed partial class SamCalculation
{
    /// <summary>
    /// The interest rate risk revaluation (FSI 4.1 5.11; Attachment 3):
    /// nominal level up and down and real level up and down, each item revalued on the
    /// shocked curves. Each real rate is SAM's Real curve where the run
    /// declares one, otherwise the nominal rate less ExpectedInflation
    /// (the prescribed real-estimate derivation). The revaluation runs on the run's
    /// curves with the SAM curves substituted country by country
    /// (RevaluationScenario.RegimeCurves); nothing changes where no SAM curve is declared.
    /// Each
    /// liability's best estimate and each asset's value is revalued; linked items follow the
    /// shock in the real calculation only.
    /// </summary>
    private void CalculateInterestRate()
    {
        // A run input named ExpectedInflation overrides the book's factor. The null-forgiving
        // Value means the book must supply the factor when no input is given.
        var inflation = _inputs.Item("ExpectedInflation") is { } ie ? ie : SamFactors.ExpectedInflation(_book)!.Value;
        var realFallback = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var curves = new RegimeCurveSet(_run.RegimeCurves);
        DescribeCurves(curves, inflation);
        var downDiscount = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        var flooredForwards = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Nominal curves are the run's curves, with SAM RiskFree curves substituted by currency.
        var market = new CurveSet(_run.Curves);
        double Nominal(string currency, double term, Func<double, double> marketRiskFree)
            => (curves.Curve("SAM", currency, "RiskFree") ?? marketRiskFree)(term);
        // A currency with a SAM RiskFree curve is covered even without a risk-free curve of the run.
        bool HasSamCurve(string currency) => curves.Has("SAM", currency, "RiskFree");
        // The nominal level shocks (FSI 4.1 5.11, Attachment 3 Part A). Terms come in ascending
        // order per currency, so the down curve's discount factors are held where a forward rate
        // would turn negative (footnote 2).
        var nominal = new CanadaInterestRevaluation.CurveBuilder((currency, term, marketRiskFree) =>
        {
            var rate = Nominal(currency, term, marketRiskFree);
            var down = SamFactors.ShockedNominal(_book, rate, term, false);
            var factors = downDiscount.TryGetValue(currency, out var held) ? held : downDiscount[currency] = new List<double>();
            var factor = CanadaMath.DiscountFactor(down, term);
            if (factors.Count > 0 && factor > factors[^1] && term > 0)
            {
                factor = factors[^1];
                down = Math.Pow(factor, -1 / term) - 1;
                flooredForwards.Add(currency);
            }
            factors.Add(factor);
            return (rate, SamFactors.ShockedNominal(_book, rate, term, true), down);
        });
        // The real scenarios keep the nominal curve, so the inflation curve moves against the real
        // shock; only the items indexed to inflation move (Attachment 3 Part B).
        var real = new CanadaInterestRevaluation.CurveBuilder((currency, term, marketRiskFree) =>
        {
            var rate = Nominal(currency, term, marketRiskFree);
            return (rate, rate, rate);
        });
        CanadaInterestRevaluation.InflationShift ShiftReal(double inflationAdjustment) => (currency, term) =>
        {
            // The real rate is SAM's Real curve, else the nominal rate less expected inflation
            // (and the adjustment of the swap curve's inflation).
            var samReal = curves.Curve("SAM", currency, "Real");
            if (samReal is null) realFallback.Add(currency);
            var rate = samReal?.Invoke(term)
                ?? Nominal(currency, term, t => market.Rate(_run.Regime, currency, CurveType.RFR, CurveScenario.Base, t)) - inflation - inflationAdjustment;
            return (-SamFactors.RealChange(_book, rate, term, true), -SamFactors.RealChange(_book, rate, term, false));
        };
        // The legacy two-leg model backs inflation only with its CPI leg. Native catalog
        // derivatives (bonds, FRAs, futures) value off their own curves and revalue in the
        // main pass, so the shift only stands for instruments
        // the legacy model can revalue — inflation swaps.
        var swapCurrencies = _run.Derivatives.Any(d =>
            Models.DerivativeCatalog.UsesLegacyTwoLegModel(d.DerivativeType)
            && (d.Leg1.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase)
                || d.Leg2.RateType.Equals("Inflation", StringComparison.OrdinalIgnoreCase)));
        // These four are assigned in the try block, or the method returns from the catch, so they
        // are definitely assigned afterwards.
        CanadaRevaluation upScenario;
        CanadaRevaluation downScenario;
        CanadaRevaluation realScenario;
        CanadaRevaluation swapScenario;
        try
        {
            // One revaluation carries the base, the up result and the down result for each item.
            // Its inflation curve is left as it is.
            upScenario = CanadaInterestRevaluation.Revalue(_run, _shared, nominal, null,
                HasSamCurve, false);
            // The real revaluation runs only when some asset or liability is inflation-linked.
            // Otherwise an empty result makes every later lookup miss and adds no failures.
            realScenario = _out.Assets.Any(x => x.InflationLinked) || _out.Liabilities.Any(x => x.InflationLinked)
                ? CanadaInterestRevaluation.Revalue(_run, _shared, real, null, HasSamCurve, false, ShiftReal(0)) : new();
            // This runs only when a legacy two-leg derivative has an inflation leg. It uses the
            // nominal risk-free curves with the inflation curve moved by the real shock of the swap
            // curve's real rates.
            swapScenario = swapCurrencies
                ? CanadaInterestRevaluation.Revalue(_run, _shared, real, null, HasSamCurve, false,
                    ShiftReal(SamFactors.SwapRateInflationAdjustment(_book).Value))
                : new();
        }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            // Only regime calculation failures are caught; other exceptions propagate. On a caught
            // failure the whole interest rate risk is left out and the calculation is marked
            // partial.
            Issue("Warning", "Interest rate", string.Empty, "The interest rate risk could not be revalued: "
                + ex.Message + ". It is not included.");
            S.Status = CanadaCalculationStatus.Partial;
            return;
        }

        // The countries the revaluation could not cover and the items it could not
        // value are noted.
        foreach (var currency in upScenario.UncoveredCurrencies)
        {
            Issue("Warning", "Interest rate", currency,
                "No risk-free curve for " + currency + ": its items are left out of the interest rate risk.");
        }
        // Distinct means a failure reported by more than one scenario is noted once.
        foreach (var failure in upScenario.Failures.Concat(realScenario.Failures)
                     .Concat(swapScenario.Failures).Distinct())
        {
            Issue("Warning", "Interest rate", string.Empty, "Not revalued: " + failure);
        }

        // FSI 4.1 5.11 footnote 2: a downward shock that would give a negative
        // forward rate floors the rate at 0% and holds the shocked discount factors
        // across that period — both done in the revaluation (ShiftedCurve).
        if (flooredForwards.Count > 0)
        {
            // The curve list is sorted ordinally, so the message text is stable between runs.
            Issue("Information", "Interest rate",
                string.Join(", ", flooredForwards.OrderBy(x => x, StringComparer.Ordinal)),
                $"The downward nominal shock would give negative forward rates on the {string.Join(", ", flooredForwards.OrderBy(x => x, StringComparer.Ordinal))} curve: they are floored at 0% (the shocked discount factors held, FSI 4.1 5.11 footnote 2).");
        }
        if (realFallback.Count > 0)
        {
            Issue("Information", "Interest rate", string.Join(", ", realFallback.OrderBy(x => x, StringComparer.Ordinal)),
                $"No SAM Real curve for {string.Join(", ", realFallback.OrderBy(x => x, StringComparer.Ordinal))}: the real rates are the nominal rates less expected inflation of {inflation:P2} (ExpectedInflation).");
        }

        // Nominal rates. An item the revaluation did not value is skipped.
        // Each item's change in own funds is its shocked value less its
        // shared base, net of the policyholders' share of assets (BMA 3.2 7) and of the
        // reinsurers' share of liabilities.
        foreach (var x in _out.Assets)
        {
            // A skipped asset keeps whatever change values it already had; none are set here.
            if (!upScenario.Assets.TryGetValue(x.AssetId, out var value)) continue;
            // This is the insurer's own share. For example, PolicyholderShare 0.3 gives 0.7, so a
            // −100 move counts as −70.
            var own = 1 - x.PolicyholderShare;
            if (x.InflationLinked)
            {
                // The nominal scenario moves the nominal curve only — no prescribed
                // instrument referencing an inflation index is indexed to it
                // (FSI 4.1 5.11, Attachment 3 Part A), so the value is unchanged.
                x.NominalUpChange = 0;
                x.NominalDownChange = 0;
                // With no real result for the asset, its real changes are left as they were.
                if (realScenario.Assets.TryGetValue(x.AssetId, out var shifted))
                {
                    x.RealUpChange = (shifted.Up - shifted.Base) * own;
                    x.RealDownChange = (shifted.Down - shifted.Base) * own;
                }
            }
            else
            {
                // For example, Base 1,000 and Up 940 with own share 0.7 give (940 − 1,000) × 0.7 =
                // −42.
                x.NominalUpChange = (value.Up - value.Base) * own;
                x.NominalDownChange = (value.Down - value.Base) * own;
            }
        }
        foreach (var x in _out.Derivatives)
        {
            // FSI 4.1 5.11: the most recent traded value as the base, re-priced with the
            // shocked discount and inflation curves. Native catalog instruments (bonds,
            // futures, FRAs) price and revalue off their own profiles; the legacy two-leg
            // model still governs instruments it values — inflation swaps.
            if (upScenario.Derivatives.TryGetValue(x.DerivativeId, out var value))
            {
                // Derivative changes are not scaled by a policyholder share.
                x.NominalUpChange = value.Up - value.Base;
                x.NominalDownChange = value.Down - value.Base;
            }
            // FSI 4.1 5.11 and Attachment 3 Part B: linked instruments revalue at the
            // real curves and so appear here.
            if (swapScenario.Derivatives.TryGetValue(x.DerivativeId, out var swap)
                && (Math.Abs(swap.Up - swap.Base) > 1e-9 || Math.Abs(swap.Down - swap.Base) > 1e-9))
            {
                // Real changes are overwritten only when the swap scenario moves the value by more
                // than 1e-9 in either direction. A derivative untouched by the inflation shift
                // keeps its earlier real changes.
                x.RealUpChange = swap.Up - swap.Base;
                x.RealDownChange = swap.Down - swap.Base;
            }
        }
        foreach (var x in _out.SecuritiesFinancingTransactions)
        {
            // Securities financing transactions get nominal changes only. The real sums below
            // therefore use zero for them.
            if (!upScenario.Sfts.TryGetValue(x.TransactionId, out var value)) continue;
            x.NominalUpChange = value.Up - value.Base;
            x.NominalDownChange = value.Down - value.Base;
        }
        // ALVIRIO_ValuationBasis: the prescribed basis values each rate-sensitive liability's
        // own best estimate on the SAM RiskFree curves — the same curves the interest
        // scenario revaluation values assets at (FSI 2.2 13.1) — so there its base
        // best estimate is that value and its net and reinsurers' share follow from it;
        // the difference is carried in the valuation adjustment.
        var prescribed = Models.SamItemCatalog.NormalizeValuationBasis(_inputs.Settings.ValuationBasis)
            == "Prescribed curve";
        S.ValuationBasis = prescribed
            ? "Prescribed curve: the best estimates revalued on the SAM RiskFree curve (the PA Government Bond Curve, FSI 2.2 13.1)"
            : "Shared valuation: the shared best estimate (ValuationAdjustment for any difference)";
        _curveValuationAdjustment = 0;
        var prescribedItems = 0;
        var linkedItems = 0;
        foreach (var x in _out.Liabilities)
        {
            // For "Other liability" items the factor is 1, so their whole change counts.
            var isOther = x.LiabilityKind == "Other liability";
            // The reinsurers' share of each reinsurance block (BMA 3.2 7),
            // uniformly Life or Non-Life per calculation; Life and general
            // liabilities remain net of their reinsurers' share.
            var quotaReinsurer = isOther ? 1d : 1 - ReinsuranceAsset.ShareOf(_reinsuranceShare, x.LiabilityId);
            var scenario = isOther ? upScenario.OtherLiabilities : upScenario.Liabilities;
            // An "Other liability" with an own-funds tier is skipped before the lookup. It is
            // never counted in prescribedItems.
            if (isOther && x.OwnFundsTier.Length > 0) continue;
            if (!scenario.TryGetValue(x.LiabilityId, out var value))
            {
                // Only non-Other liabilities under the prescribed basis count as unrevalued.
                if (!isOther && prescribed) prescribedItems++;
                continue;
            }
            // A revalued best estimate that is not finite: the shared best estimate is kept.
            if (!isOther && prescribed && double.IsFinite(value.Base))
            {
                // The adjustment must be taken before BestEstimate is overwritten. For example, a
                // revalued 1,050 against a shared 1,000 adds +50.
                _curveValuationAdjustment += value.Base - x.BestEstimate;
                x.BestEstimate = value.Base;
                // A null CededShare is treated as zero, so the net best estimate equals the best
                // estimate.
                x.NetBestEstimate = value.Base * (1 - (x.CededShare ?? 0));
                // A negative best estimate gives no reinsurers' share.
                x.ReinsurersShare = Math.Max(0, value.Base) * (1 - quotaReinsurer);
                // The reserve volume is the revalued best estimate too.
                if (x.Component == "Claims provision")
                {
                    // The reserve volume is never negative.
                    x.ReserveVolume = Math.Max(0, x.NetBestEstimate);
                }
            }
            // Linked and market-related liabilities (investment categories 1 and 2):
            // their value follows the units, not the curves: zero change at
            // the head office level (FSI 4.1 5.11, FSI §2.2 4).
            if (!isOther && x.InvestmentCategory is >= 1 and <= 2)
            {
                x.NominalUpChange = 0;
                x.NominalDownChange = 0;
                linkedItems++;
            }
            else if (x.InflationLinked)
            {
                x.NominalUpChange = 0;
                x.NominalDownChange = 0;
                if ((isOther ? realScenario.OtherLiabilities : realScenario.Liabilities)
                    .TryGetValue(x.LiabilityId, out var shifted))
                {
                    x.RealUpChange = (shifted.Up - shifted.Base) * quotaReinsurer;
                    x.RealDownChange = (shifted.Down - shifted.Base) * quotaReinsurer;
                }
            }
            else
            {
                x.NominalUpChange = (value.Up - value.Base) * quotaReinsurer;
                x.NominalDownChange = (value.Down - value.Base) * quotaReinsurer;
            }
        }
        if (linkedItems > 0)
        {
            var backingAssets = _out.Assets.Any(x => x.PolicyholderShare > 0);
            Issue("Information", "Interest rate", string.Empty,
                $"{linkedItems} linked or market-related block(s): their value follows the units, so they are left out of the interest rate and currency risks"
                + (backingAssets ? "; the assets backing them are left out through SAM_PolicyholderShare." : " — set SAM_PolicyholderShare on the assets that back them, or their full market risk counts."));
        }
        if (prescribedItems > 0)
        {
            Issue("Warning", "Valuation", string.Empty,
                $"{prescribedItems} liabilit{(prescribedItems == 1 ? "y" : "ies")} could not be revalued on the prescribed curve: the shared best estimate is kept.");
        }
        // An uncovered currency or a failed nominal or real revaluation marks the result partial.
        if (upScenario.UncoveredCurrencies.Count > 0 || upScenario.Failures.Count > 0
            || realScenario.Failures.Count > 0)
        {
            S.Status = CanadaCalculationStatus.Partial;
        }

        // FSI 4.1 5.11: the change in own funds summed over assets, derivatives,
        // securities financing transactions and liabilities, per scenario; each
        // requirement is the loss of own funds, and the larger of up and down counts.
        var up = Sum(x => x.NominalUpChange, x => x.NominalUpChange, x => x.NominalUpChange, x => x.NominalUpChange);
        var down = Sum(x => x.NominalDownChange, x => x.NominalDownChange, x => x.NominalDownChange, x => x.NominalDownChange);
        var realUp = Sum(x => x.RealUpChange, x => x.RealUpChange, _ => 0, x => x.RealUpChange);
        var realDown = Sum(x => x.RealDownChange, x => x.RealDownChange, _ => 0, x => x.RealDownChange);
        // A requirement is the loss, with sign reversed. For example, a summed change of −120
        // gives 120, and a gain gives 0.
        S.InterestNominalUp = Math.Max(0, -up);
        S.InterestNominalDown = Math.Max(0, -down);
        S.InterestNominal = Math.Max(S.InterestNominalUp, S.InterestNominalDown);
        // On a tie the direction is reported as Up.
        S.NominalDirection = S.InterestNominalDown > S.InterestNominalUp ? "Down" : "Up";
        S.InterestRealUp = Math.Max(0, -realUp);
        S.InterestRealDown = Math.Max(0, -realDown);
        S.InterestReal = Math.Max(S.InterestRealUp, S.InterestRealDown);
        S.RealDirection = S.InterestRealDown > S.InterestRealUp ? "Down" : "Up";
        // Nominal and real are combined through Pair with the book's nominal–real correlation.
        S.InterestCurve = SamFactors.Pair(S.InterestNominal, S.InterestReal, SamFactors.NominalRealCorrelation(_book)!.Value);
        // A negative volatility input counts as zero.
        S.InterestVolatility = Math.Max(0, Item("InterestVolatilityRisk")); // FSI 4.1 5.16ff.
        // With no volatility charge the correlation is set to 0, so the result is the curve charge
        // alone.
        S.InterestRisk = SamFactors.Pair(S.InterestCurve, S.InterestVolatility,
            S.InterestVolatility > 0 ? SamFactors.CurveVolatilityCorrelation(_book)!.Value : 0);

        // The market risk breakdown table.
        var order = _out.MarketRisks.Count;
        // The parameter named up carries the asset-side change for whichever scenario the row
        // shows.
        void MarketRow(string risk, string scenario, double up, double net, double requirement, bool used, string note)
            => _out.MarketRisks.Add(new SamMarketRiskResult
            {
                Order = ++order, Risk = risk, Scenario = scenario, AssetChange = up, LiabilityChange = net,
                Requirement = requirement, Used = used, Note = note,
            });
        MarketRow("Nominal level", "Up",
            AssetSum(x => x.NominalUpChange, x => x.NominalUpChange, x => x.NominalUpChange),
            _out.Liabilities.Sum(x => x.NominalUpChange ?? 0),
            S.InterestNominalUp, S.NominalDirection == "Up",
            "Spot rates × (1 + upward shock), at least +1 point (FSI 4.1 5.11, Attachment 3 Part A)");
        MarketRow("Nominal level", "Down",
            AssetSum(x => x.NominalDownChange, x => x.NominalDownChange, x => x.NominalDownChange),
            _out.Liabilities.Sum(x => x.NominalDownChange ?? 0),
            S.InterestNominalDown, S.NominalDirection == "Down",
            "Spot rates × (1 + downward shock), at least −1 point; 0% below a rate of 1% (FSI 4.1 5.11, Attachment 3 Part A)");
        MarketRow("Real level", "Up",
            AssetSum(x => x.RealUpChange, x => x.RealUpChange, _ => 0),
            _out.Liabilities.Sum(x => x.RealUpChange ?? 0), S.InterestRealUp,
            S.RealDirection == "Up",
            "Real spot rates × (1 + upward shock), at least +1 point, on the inflation-linked items (Attachment 3 Part B)");
        MarketRow("Real level", "Down",
            AssetSum(x => x.RealDownChange, x => x.RealDownChange, _ => 0),
            _out.Liabilities.Sum(x => x.RealDownChange ?? 0), S.InterestRealDown,
            S.RealDirection == "Down",
            "Real spot rates × (1 + downward shock), at least −1 point, no floor (Attachment 3 Part B)");
        MarketRow("Volatility", string.Empty, 0, 0, S.InterestVolatility, true,
            "SAM tab, InterestVolatilityRisk (swaption volatilities + 0.1 ÷ √t, FSI 4.1 5.17)");
    }

    /// <summary>The change of one scenario on the asset side: assets, derivatives and securities financing
    /// transactions; an item not revalued counts 0.</summary>
    private double AssetSum(Func<SamAssetChargeResult, double?> asset, Func<SamDerivativeChargeResult, double?> derivative,
        Func<SamSftChargeResult, double?> financing)
        => _out.Assets.Sum(x => asset(x) ?? 0) + _out.Derivatives.Sum(x => derivative(x) ?? 0)
           + _out.SecuritiesFinancingTransactions.Sum(x => financing(x) ?? 0);

    /// <summary>The change in own funds of one scenario: the asset side less the change of the liabilities.</summary>
    private double Sum(Func<SamAssetChargeResult, double?> asset, Func<SamDerivativeChargeResult, double?> derivative,
        Func<SamSftChargeResult, double?> financing, Func<SamLiabilityChargeResult, double?> liability)
        => AssetSum(asset, derivative, financing) - _out.Liabilities.Sum(x => liability(x) ?? 0);

    /// <summary>
    /// Notes the curve in effect per currency: SAM's RiskFree curve where declared (the PA
    /// Government Bond Curve, FSI 2.2 13.1), else the run's risk-free curve, with the real curve:
    /// the SAM Real curve where declared, else the nominal rate less expected inflation (the prescribed
    /// real-estimate derivation). ZAR with no SAM curve draws a note — it is the gap the
    /// Curve builder's SAM method exists to close.
    /// </summary>
    private void DescribeCurves(RegimeCurveSet curves, double inflation)
    {
        var lines = new List<string>();
        // Currencies are trimmed and upper-cased, blanks are dropped, and duplicates are removed.
        // The ordinal sort keeps the description stable.
        foreach (var currency in CanadaInterestRevaluation.Currencies(_run)
            .Select(c => (c ?? string.Empty).Trim().ToUpperInvariant()).Where(c => c.Length > 0)
            .Distinct().OrderBy(c => c, StringComparer.Ordinal))
        {
            var riskFree = curves.Has("SAM", currency, "RiskFree");
            var real = curves.Has("SAM", currency, "Real");
            lines.Add(currency + ": " + (riskFree ? "SAM RiskFree curve" : "the run's risk-free curve")
                + ", " + (real ? "SAM Real curve" : $"real = nominal less {inflation:P1} inflation"));
            // The ZAR comparison works because the currency was upper-cased above.
            if (!riskFree && currency == "ZAR")
            {
                Issue("Information", "Interest rate", currency,
                    "No SAM RiskFree curve for ZAR: the run's risk-free curve stands in for the PA Government Bond Curve (build it with the Curve builder, method SAM).");
            }
        }
        // With no currencies the description stays empty rather than a bare "Curves: " heading.
        S.InterestRateCurves = lines.Count == 0 ? string.Empty
            : "Curves: " + string.Join("; ", lines)
              + ". The nominal shocks move the nominal curve with the real curve unchanged (indexed items keep their value); the real shocks move the real curve with the nominal unchanged (only indexed items move).";
    }

    /// <summary>
    /// Illiquidity premium risk (FSI 4.1 11; FSI 2.2 13.8): the declared premium falling
    /// a fixed proportion, on the eligible liabilities only
    /// (IsIlliquidityPremiumEligible) — each adjusted by its net best estimate times its
    /// duration times the premium, and the risk is that fall applied to the adjustment. The premium itself is
    /// capped (FSI 2.2 13.8) — a cap breach is noted. The result
    /// is the "Illiquidity premium" market risk row.
    /// </summary>
    private void CalculateIlliquidityPremium()
    {
        var premium = Item("IlliquidityPremium");
        var cap = SamFactors.IlliquidityCap(_book)!.Value;
        // A negative premium becomes 0, and one above the cap becomes the cap. For example, 0.006
        // with a 0.005 cap gives 0.005.
        var declared = Math.Clamp(premium, 0, cap);
        // The 1e-12 tolerance keeps floating-point noise at the cap from raising a warning.
        if (premium > cap + 1e-12)
        {
            Issue("Warning", "Illiquidity premium", string.Empty,
                $"IlliquidityPremium {premium * 10_000:0.#} bp is above the 50 bp maximum (FSI 2.2 13.8): {cap * 10_000:0} bp is used.");
        }
        S.IlliquidityPremium = declared;

        var fall = SamFactors.IlliquidityFall(_book)!.Value;
        var risk = 0d;
        var eligible = 0;
        foreach (var x in _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.IpEligible))
        {
            eligible++;
            // Eligible blocks are counted even when the premium is zero, so the note below can
            // report them.
            if (declared <= 0) continue;
            // IpDuration is required for an eligible block (FSI 2.2 13.9); a missing one is noted.
            var duration = x.Duration ?? 0;
            if (duration <= 0)
            {
                Note(x, "Eligible for the illiquidity premium but no duration: no adjustment.");
                continue;
            }
            // FSI 4.1 11, FSI 2.2 13.9 (model assumption): duration × premium, as a loss of own
            // funds net of the reinsurers' share.
            var adjustment = -Math.Max(0, x.NetBestEstimate) * duration * declared;
            x.IlliquidityAdjustment = adjustment;
            risk += -adjustment * fall;
            Note(x, $"Illiquidity premium {declared * 10_000:0.#} bp: the net best estimate falls by "
                + $"{-adjustment:N0} (duration {duration:0.0}; model assumption); a 65% fall in the premium gives {-adjustment * fall:N0} (FSI 4.1 11).");
        }
        // This sums over every liability, not only the eligible ones handled in this loop.
        S.IlliquidityAdjustment = _out.Liabilities.Sum(x => x.IlliquidityAdjustment);
        S.IlliquidityRisk = risk;
        if (eligible > 0 && declared <= 0)
        {
            Issue("Information", "Illiquidity premium", string.Empty,
                $"{eligible} block(s) are eligible for the illiquidity premium but IlliquidityPremium is blank or zero: no premium and no illiquidity premium risk.");
        }
        // Order places this row after every row already present.
        _out.MarketRisks.Add(new SamMarketRiskResult
        {
            Order = _out.MarketRisks.Count + 1, Risk = "Illiquidity premium", Scenario = "Down",
            LiabilityChange = risk, Requirement = risk, Used = true,
            Note = declared > 0
                ? $"A {fall:P0} fall in the {declared * 10_000:0.#} bp illiquidity premium of {eligible} eligible block(s) (FSI 4.1 11)"
                : "No illiquidity premium",
        });
    }
}
