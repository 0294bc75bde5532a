using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    // ===== 4.3.3.2(b) interest rate mismatch risk ==================================================================================
    // The assets, derivatives, securities financing transactions and liabilities are revalued on the Up and Down curves. Per currency the
    // SGRBC RiskFree curve (Appendix 3C) is used when there is one, otherwise the run's risk-free curve. With the supplied SGRBC AdverseUp and
    // AdverseDown curves the scenarios use them; otherwise the Table 4E adjustments move the base spot rate at the closest term, at most
    // 200 bp (4.3.3.2(b)(i)C(CC)(bb)). The assets are revalued with the same risk-free curve standing in for the government curve of their
    // currency (4.3.3.2(b)(i)A(BB) — model assumption). Items of a currency with no curve are left out with a warning.

    private void CalculateInterestRate()
    {
        var curves = new RegimeCurveSet(_run.RegimeCurves);
        DescribeCurves(curves);
        var controlled = new CanadaInterestRevaluation.CurveBuilder(new CurveScope { curves = curves, calculation = this }.RatesAt);
        CanadaRevaluation results;
        var data = new Dictionary<string, CanadaRevaluedValue>(StringComparer.OrdinalIgnoreCase);
        var failures = new List<string>();
        // Keyed by liability id, with other liabilities excluded. Only ids present here take part
        // in the second, matching-adjustment revaluation.
        var rows = CanadaCommon.ById(_out.Liabilities.Where(x => x.LiabilityKind != "Other liability"), x => x.LiabilityId);
        try
        {
            // The first pass revalues every item with no matching-adjustment function. Its
            // liability values are used only when the second pass gives none for an id.
            results = CanadaInterestRevaluation.Revalue(_run, _shared, controlled, null, _ => true, false);
            failures.AddRange(results.Failures);
            // Liabilities whose shared best estimate is finite are revalued again, one group
            // per normalised currency and spread basis (the matching adjustment, or the IP
            // eligibility and its fund). RMB, CNH and CNY therefore share a group.
            foreach (var group in _run.Liabilities.Where(x => rows.ContainsKey(x.Id))
                .Select(x => (input: x, row: rows[x.Id ?? string.Empty])).Where(x => double.IsFinite(x.row.BestEstimate))
                .GroupBy(x => (NormalizeCurrency(x.input.Currency), x.row.MatchingAdjustment, x.row.IpEligible, x.row.IpEligible ? x.row.InsuranceFund : string.Empty)))
            {
                // Every other collection is emptied so this pass revalues only the group's
                // liabilities.
                var subset = _run.ShallowCopy();
                subset.Assets = [];
                subset.Derivatives = [];
                subset.SecuritiesFinancingTransactions = [];
                subset.OtherLiabilities = [];
                subset.Liabilities = group.Select(x => x.input).ToList();
                // Every row of the group has the same spread basis, so the first row's matching
                // adjustment, or its default, serves the whole group. A tenor that is not finite
                // is returned as it is instead of being replaced.
                var sample = group.First().row;
                Func<string, double, double> matchingAdjustment;
                if (sample.MatchingAdjustment is double m)
                    matchingAdjustment = (_, tenor) => double.IsFinite(tenor) ? m : tenor;
                else
                    matchingAdjustment = (_, tenor) => double.IsFinite(tenor) ? LiabilitySpread(sample, tenor) : tenor;
                var adjusted = CanadaInterestRevaluation.Revalue(subset, _shared, controlled, matchingAdjustment, _ => true, false);
                // The value from this pass wins over the first pass when a liability is looked up.
                foreach (var (key, value) in adjusted.Liabilities) data[key] = value;
                failures.AddRange(adjusted.Failures);
            }
        }
        catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
        {
            // Nothing has been written to the output yet, so every interest change keeps its
            // earlier value and the status becomes Partial.
            Issue("Warning", "Interest rate", string.Empty, "The interest rate mismatch risk could not be revalued: " + exception.Message +
                ". It is not included.");
            S.Status = CanadaCalculationStatus.Partial;
            return;
        }
        foreach (string currency in results.UncoveredCurrencies)
            Issue("Warning", "Interest rate", currency, "No risk-free curve for " + currency + ": its items are left out of the interest rate " +
                "mismatch risk.");
        // Several groups can report the same failure, so each distinct failure is warned once.
        foreach (string failure in failures.Distinct())
            Issue("Warning", "Interest rate", string.Empty, "Not revalued: " + failure);

        foreach (var asset in _out.Assets)
        {
            // An item with no revalued result, for example one in an uncovered currency, keeps
            // whatever change it already had.
            if (!results.Assets.TryGetValue(asset.AssetId, out var v)) continue;
            asset.InterestUpChange = v.Up - v.Base;
            asset.InterestDownChange = v.Down - v.Base;
        }
        foreach (var derivative in _out.Derivatives)
        {
            if (!results.Derivatives.TryGetValue(derivative.DerivativeId, out var v)) continue;
            derivative.InterestUpChange = v.Up - v.Base;
            derivative.InterestDownChange = v.Down - v.Base;
        }
        foreach (var sft in _out.SecuritiesFinancingTransactions)
        {
            if (!results.Sfts.TryGetValue(sft.TransactionId, out var v)) continue;
            sft.InterestUpChange = v.Up - v.Base;
            sft.InterestDownChange = v.Down - v.Base;
        }

        // On the prescribed-curve valuation basis a policy liability's best estimate becomes its revalued base value and the difference from
        // the shared best estimate is accumulated; a liability that cannot be revalued keeps the shared best estimate. With
        // RevalueGeneralLiabilities FALSE the general business liabilities get no interest rate change.
        bool curveGeneral = SgRbcItemCatalog.NormalizeValuationBasis(_inputs.Settings.ValuationBasis) == "Prescribed curve";
        S.ValuationBasis = curveGeneral
            ? "Prescribed curve: the policy liabilities revalued on the SGRBC risk-free curve plus their IP or MA (Appendix 3C, 3G, sub-section 3.4), plus the PAD"
            : "Shared valuation: the shared best estimate plus the PAD (ValuationAdjustment for any difference)";
        _curveValuationAdjustment = 0d;
        int fallbacks = 0;
        bool skipGeneral = !_inputs.Settings.RevalueGeneralLiabilities;
        foreach (var row in _out.Liabilities)
        {
            bool other = row.LiabilityKind == "Other liability";
            // A policy liability counts net of its ceded share, and a null ceded share counts as
            // none ceded. Other liabilities count in full.
            double share = other ? 1d : 1d - (row.CededShare ?? 0d);
            var valued = other
                ? Revalued(results.OtherLiabilities, row.LiabilityId)
                : (Revalued(data, row.LiabilityId) ?? Revalued(results.Liabilities, row.LiabilityId));
            if (!other && curveGeneral)
            {
                if (valued is { } policyValued && double.IsFinite(policyValued.Base))
                {
                    // The net difference is accumulated. For example, a base of 105, a best
                    // estimate of 100 and a ceded share of 0.2 add 4.
                    if (double.IsFinite(row.BestEstimate))
                        _curveValuationAdjustment += policyValued.Base * share - row.BestEstimate * share;
                    row.PolicyBestEstimate = policyValued.Base;
                    row.NetBestEstimate = policyValued.Base * share;
                }
                else fallbacks++;
            }
            // A liability with no revalued value gets no interest change at all.
            if (valued is not { } v) continue;
            if (!other && row.Business == "General" && skipGeneral)
            {
                row.InterestUpChange = 0d;
                row.InterestDownChange = 0d;
            }
            else
            {
                // Policy liability changes are scaled by the net share and the unit-reserve scale
                // of their fund. Other liabilities are not scaled.
                double perUnit = other ? 1d : share * UnitReserveScale(row.InsuranceFund);
                row.InterestUpChange = (v.Up - v.Base) * perUnit;
                row.InterestDownChange = (v.Down - v.Base) * perUnit;
            }
        }
        if (skipGeneral && _out.Liabilities.Any(x => x.Business == "General"))
            Issue("Information", "Interest rate", string.Empty, "RevalueGeneralLiabilities is FALSE: the general business liabilities are not revalued in the " +
                "interest rate scenarios (4.3.3.2(b)(i)D(BB)).");
        if (fallbacks > 0) Issue("Warning", "Valuation", string.Empty, fallbacks + " liabilit" + (fallbacks == 1 ? "y" : "ies") + " could not be revalued on the prescribed curve: the shared best estimate is kept.");
        // An uncovered currency or any revaluation failure makes the result Partial, even when the
        // rest is complete.
        if (results.UncoveredCurrencies.Count > 0 || failures.Count > 0) S.Status = CanadaCalculationStatus.Partial;
        // This runs last, after every row's best estimate has been replaced.
        if (curveGeneral)
            foreach (var row in _out.Liabilities.Where(x => x.LiabilityKind != "Other liability")) RefreshPolicyLiability(row);
    }

    private static CanadaRevaluedValue? Revalued(Dictionary<string, CanadaRevaluedValue> values, string id)
        => values.TryGetValue(id, out var value) ? value : null;

    private static string NormalizeCurrency(string? currency)
    {
        string value = (currency ?? string.Empty).Trim().ToUpperInvariant();
        // RMB and CNH are treated as CNY so that they resolve to the same curve.
        return value is "RMB" or "CNH" ? "CNY" : value;
    }

    // Describes, per currency, the risk-free curve and the stressed curves used in the interest rate scenarios (4.3.3.2(b)(i)C(CC)(bb)).
    private void DescribeCurves(RegimeCurveSet curves)
    {
        var lines = new List<string>();
        var stressed = new List<string>();
        // Blank currencies are dropped, and ordinal ordering keeps the description the same from
        // run to run.
        foreach (string currency in CanadaInterestRevaluation.Currencies(_run).Select(NormalizeCurrency).Where(c => c.Length > 0)
            .Distinct().OrderBy(c => c, StringComparer.Ordinal))
        {
            bool hasRiskFree = curves.Has("SGRBC", currency, "RiskFree");
            bool hasUp = curves.Has("SGRBC", currency, "AdverseUp");
            bool hasDown = curves.Has("SGRBC", currency, "AdverseDown");
            // A currency counts as having supplied stressed curves only when the risk-free, up and
            // down curves are all present.
            bool supplied = hasRiskFree && hasUp && hasDown;
            if (supplied) stressed.Add(currency);
            string how = supplied ? " with the supplied stressed curves"
                : (hasRiskFree && (hasUp || hasDown)) ? " with one supplied stressed curve (the other from Table 4E)"
                : ", the Table 4E adjustments × the base spot rate at the closest term, at most 200 bp";
            lines.Add(currency + ": " + (hasRiskFree ? "SGRBC risk-free curve (Appendix 3C)" :
                "the run's risk-free curve") + how);
            if (!hasRiskFree && SgRbcFactors.CurveParameters(currency) is not null)
                Issue("Information", "Interest rate", currency, "No SGRBC RiskFree curve for " + currency + ": the run's risk-free curve stands in " +
                    "for the Appendix 3C curve (build it with the Curve builder, method SGRBC).");
            // Without the RiskFree curve, any stressed curves are reported here and not used.
            if (!hasRiskFree && (hasUp || hasDown))
                Issue("Warning", "Interest rate", currency, currency + " has SGRBC stressed curves but no SGRBC RiskFree curve: they are not used. " +
                    "Supply the RiskFree curve the stressed curves go with.");
        }
        // Only currencies with all three SGRBC curves are recorded.
        _stressedCurveCurrencies = stressed;
        S.InterestRateCurves = lines.Count == 0 ? string.Empty
            : "Risk-free rates: " + string.Join("; ", lines) +
            ". The adjustments move the risk-free spot rate of the liabilities, not their IP or MA " +
            "(4.3.3.2(b)(i)A(AA)); the assets are revalued with the same risk-free curve standing in for the " +
            "government curve of their currency (4.3.3.2(b)(i)A(BB) — model assumption).";
    }
}
