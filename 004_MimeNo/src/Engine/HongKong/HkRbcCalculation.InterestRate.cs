/*
 * Computes the interest rate part of the HKRBC market risk and the helpers that later aggregation
 * steps read. CalculateInterestRate first describes the curves per currency, then revalues the run
 * under stressed up and down curves. One pass covers every item with no matching adjustment, and a
 * further pass runs for each group of liabilities that share a nonzero adjustment. The up and down
 * changes are written onto the asset, derivative, SFT and liability rows of _out. When the
 * specified-curve basis is chosen, it also sets each liability's current estimate and accumulates
 * _curveValuationAdjustment. Scenario matching adjustments for the interest, spread and equity
 * stresses become duration-based liability changes through MaChange, and ScenarioMaWithoutBase
 * reports a missing base adjustment once per liability.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.CurveBuilding.Regulatory;
using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    /// <summary>
    /// Lowercase name fragments for each currency code. The keys use ordinal comparison, so a
    /// lookup must give the code in exactly this case.
    /// </summary>
    private static readonly Dictionary<string, string[]> GovernmentNames = new(StringComparer.Ordinal)
    {
        ["HKD"] = new[] { "hong kong", "hksar", "exchange fund", "hkgb", "efn", "efb" },
        ["USD"] = new[] { "united states", "us treasury", "u.s. treasury", "us government", "ust", "us tips", "treasury inflation", "treasury bill", "treasury note", "treasury bond", "t-bill", "t-note", "t-bond" },
        ["CNY"] = new[] { "china", "chinese", "prc", "people's republic", "cgb", "cgbs" },
        ["THB"] = new[] { "thailand", "thai", "kingdom of thailand" },
        ["GBP"] = new[] { "united kingdom", "uk government", "uk treasury", "hm treasury", "gilt", "gilts", "ukt", "ukti" },
        ["JPY"] = new[] { "japan", "japanese", "jgb", "jgbs", "jgbi" },
        ["TWD"] = new[] { "taiwan" },
        ["SGD"] = new[] { "singapore", "sgs", "sggb" },
        ["EUR"] = new[]
        {
            "germany", "german", "bund", "bunds", "bobl", "schatz", "dbr", "obl", "france", "french", "oat", "oats", "frtr", "italy", "italian", "btp",
            "btps", "spain", "spanish", "bono", "bonos", "spgb", "netherlands", "dutch", "nether", "dsl", "belgium", "belgian", "olo", "olos", "bgb", "austria", "austrian",
            "rago", "finland", "finnish", "rfgb", "ireland", "irish", "portugal", "portuguese", "pgb", "greece", "greek", "ggb", "slovakia", "slovak", "slovenia", "estonia", "latvia",
            "lithuania", "luxembourg", "malta", "cyprus", "croatia", "european union"
        }
    };

    /// <summary>
    /// Only fills rows already present in _out. If revaluation throws a regime failure, it returns
    /// before any row is touched, so every interest change stays as it was.
    /// </summary>
    private void CalculateInterestRate()
    {
        RegimeCurveSet curves = new(_run.RegimeCurves);
        // Runs before revaluation, so the curve summary and _stressedCurveCurrencies are set even
        // when the revaluation below fails.
        DescribeCurves(curves);
        Dictionary<string, (Func<double, double> Up, Func<double, double> Down)> derived = new(StringComparer.OrdinalIgnoreCase);
        // Every Revalue call below takes its stressed-curve builder and coverage test from this
        // one object, so all passes use the same curves. The derived dictionary is keyed
        // case-insensitively.
        var rates = new CurrencyCurveRates { curves = curves, derived = derived, calculation = this };
        CanadaInterestRevaluation.CurveBuilder stressed = rates.StressedRates;
        Func<string, bool> covered = rates.CoversCurrency;
        CanadaRevaluation revalued;
        Dictionary<string, CanadaRevaluedValue> perAssetBest = new(StringComparer.OrdinalIgnoreCase);
        List<string> failures = [];
        try
        {
            // Passing null for the matching adjustment revalues every item without one. The
            // liabilities from this pass are only the fallback for those not in any group below.
            revalued = CanadaInterestRevaluation.Revalue(_run, _shared, stressed, null, covered);
            failures.AddRange(revalued.Failures);
            // Only liabilities whose adjustment from WithMatchingAdjustment exceeds 1e-12 in size
            // are regrouped. Grouping on the value rounded to 10 decimals lets 0.0025 and
            // 0.00250000000001 share a single revaluation.
            foreach (IGrouping<double, (LiabilityInput Row, double Ma)> grouping in _run.Liabilities
                     .Select(x => (Row: x, Ma: rates.WithMatchingAdjustment(x).Item2))
                     .Where(x => Math.Abs(x.Ma) > 1e-12)
                     .GroupBy(x => Math.Round(x.Ma, 10)))
            {
                RunModel modified = _run.ShallowCopy();
                // With the other collections emptied, only this group's liabilities are left on
                // the copy, so the pass revalues nothing else.
                modified.Assets = [];
                modified.Derivatives = [];
                modified.SecuritiesFinancingTransactions = [];
                modified.OtherLiabilities = [];
                modified.Liabilities = grouping.Select(x => x.Row).ToList();
                double ma = grouping.Key;
                // The delegate ignores both arguments and returns the group's key for every
                // liability in the pass.
                CanadaRevaluation part = CanadaInterestRevaluation.Revalue(modified, _shared, stressed, (_, _) => ma, covered);
                foreach (KeyValuePair<string, CanadaRevaluedValue> item in part.Liabilities)
                {
                    // Each liability falls in one group, so a key is written once unless liability
                    // ids repeat, in which case the last group wins.
                    perAssetBest[item.Key] = item.Value;
                }

                failures.AddRange(part.Failures);
            }
        }
        catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
        {
            // The filter catches only regime calculation failures; any other exception propagates.
            Issue("Warning", "Market risk", string.Empty, $"The interest rate risk could not be revalued: {exception.Message}. It is not included.");
            S.Status = CanadaCalculationStatus.Partial;
            return;
        }

        foreach (string currency in revalued.UncoveredCurrencies)
        {
            Issue("Warning", "Market risk", currency, $"No risk-free curve for {currency}: its items are left out of the interest rate risk.");
        }

        // Distinct, because the first pass and each group pass can report the same failure text.
        foreach (string failure in failures.Distinct())
        {
            Issue("Warning", "Market risk", string.Empty, $"Not revalued: {failure}");
        }

        foreach (HkRbcAssetChargeResult asset in _out.Assets)
        {
            // Items missing from the revaluation, such as those in uncovered currencies, keep
            // their earlier interest changes.
            if (revalued.Assets.TryGetValue(asset.AssetId, out CanadaRevaluedValue value))
            {
                asset.InterestUpChange = value.Up - value.Base;
                asset.InterestDownChange = value.Down - value.Base;
            }
        }

        foreach (HkRbcDerivativeChargeResult derivative in _out.Derivatives)
        {
            if (revalued.Derivatives.TryGetValue(derivative.DerivativeId, out CanadaRevaluedValue value))
            {
                derivative.InterestUpChange = value.Up - value.Base;
                derivative.InterestDownChange = value.Down - value.Base;
            }
        }

        foreach (HkRbcSftChargeResult transaction in _out.SecuritiesFinancingTransactions)
        {
            if (revalued.Sfts.TryGetValue(transaction.TransactionId, out CanadaRevaluedValue value))
            {
                transaction.InterestUpChange = value.Up - value.Base;
                transaction.InterestDownChange = value.Down - value.Base;
            }
        }

        bool specifiedBasis = HkRbcItemCatalog.NormalizeCurrentEstimateBasis(_inputs.Settings.CurrentEstimateBasis) == "Specified curve";
        S.CurrentEstimateBasis = specifiedBasis
            ? "Specified curve: the liabilities revalued on the HKRBC risk-free curve plus their matching adjustment"
            : "Shared valuation: the shared best estimate (ValuationAdjustment for any difference)";
        // Reset here so that a repeated call does not add to the previous total.
        _curveValuationAdjustment = 0;
        int undone = 0;
        Dictionary<string, double> shares = ReinsuranceAsset.Shares(_run);
        foreach (HkRbcLiabilityChargeResult row in _out.Liabilities)
        {
            bool otherLiability = row.LiabilityKind == "Other liability";
            // Other liabilities are never reduced. For the rest, a reinsurance share of 0.3 gives
            // a net share of 0.7.
            double netShare = otherLiability ? 1 : 1 - ReinsuranceAsset.ShareOf(shares, row.LiabilityId);
            // A liability is looked up in its group's pass first and then in the first pass. Other
            // liabilities come only from the first pass's OtherLiabilities.
            CanadaRevaluedValue? best = Revalued(otherLiability ? revalued.OtherLiabilities : perAssetBest, row.LiabilityId)
                ?? (otherLiability ? null : Revalued(revalued.Liabilities, row.LiabilityId));
            if (!otherLiability && specifiedBasis)
            {
                if (best.HasValue && double.IsFinite(best.Value.Base))
                {
                    row.CurrentEstimate = best.Value.Base;
                    // Example: base 105, best estimate 100 and net share 0.7 add 3.5 to the
                    // valuation adjustment.
                    _curveValuationAdjustment += (best.Value.Base - row.BestEstimate) * netShare;
                }
                else
                {
                    row.CurrentEstimate = row.BestEstimate;
                    undone++;
                }

                // Netted with the row's own CededShare rather than netShare; a null share counts
                // as nothing ceded.
                row.NetCurrentEstimate = row.CurrentEstimate * (1 - (row.CededShare ?? 0));
            }

            if (best.HasValue)
            {
                CanadaRevaluedValue value = best.Value;
                // The up and down changes are scaled by the net share, so only the retained part
                // counts.
                row.InterestUpChange = (value.Up - value.Base) * netShare;
                row.InterestDownChange = (value.Down - value.Base) * netShare;
                if (!otherLiability && _liabilityLines.TryGetValue(row.LiabilityId, out HkRbcLiabilityLineInput line))
                {
                    double? shared = row.MatchingAdjustment;
                    // No base and no scenario adjustment means the row has nothing to add.
                    if (!(shared ?? line.MaInterestUp ?? line.MaInterestDown).HasValue)
                    {
                        continue;
                    }

                    // A scenario adjustment without a base one is reported and ignored.
                    if (!shared.HasValue)
                    {
                        ScenarioMaWithoutBase(row);
                        continue;
                    }

                    double sharedMa = shared.Value;
                    // Non-finite scenario values are skipped. The change is driven by the gap
                    // between the scenario adjustment and the base adjustment.
                    if (line.MaInterestUp is { } up && double.IsFinite(up))
                    {
                        row.InterestUpChange = row.InterestUpChange + MaChange(row, up - sharedMa, "interest rate up");
                    }

                    if (line.MaInterestDown is { } down && double.IsFinite(down))
                    {
                        row.InterestDownChange = row.InterestDownChange + MaChange(row, down - sharedMa, "interest rate down");
                    }
                }
            }
        }

        if (undone > 0)
        {
            // Picks "liability" for one and "liabilities" otherwise.
            Issue("Warning", "Valuation", string.Empty, $"{undone} liabilit{(undone == 1 ? "y" : "ies")} could not be revalued on the specified curve: the shared best estimate is kept as the current estimate.");
        }

        // Only moves the status to Partial; it never sets a complete status here.
        if (revalued.UncoveredCurrencies.Count > 0 || failures.Count > 0)
        {
            S.Status = CanadaCalculationStatus.Partial;
        }
    }

    /// <summary>
    /// Returns null rather than a default struct, so callers can chain the lookups with ??.
    /// </summary>
    private static CanadaRevaluedValue? Revalued(Dictionary<string, CanadaRevaluedValue> values, string id) =>
        values.TryGetValue(id, out CanadaRevaluedValue value) ? value : null;

    private void ScenarioMaWithoutBase(HkRbcLiabilityChargeResult row)
    {
        // Add returns false for an id already reported. The note and warning therefore appear once
        // per liability across the interest, spread and equity passes.
        if (!_scenarioMaWithoutBase.Add(row.LiabilityId))
        {
            return;
        }

        // A null note concatenates as empty, and Trim removes the leading space.
        row.CoverageNote = (row.CoverageNote + " A scenario matching adjustment without HKRBC_MatchingAdjustment is not used.").Trim();
        Issue("Warning", "Market risk", row.LiabilityId,
            $"{row.LiabilityId}: HKRBC_MaInterestUp / Down, HKRBC_MaSpreadStress or HKRBC_MaEquityStress is entered without HKRBC_MatchingAdjustment, so it is not used. Enter the base matching adjustment (0 if none)."
         );
    }

    /// <summary>
    /// Converts a change in matching adjustment into a liability change using the net current
    /// estimate and the duration. It returns 0 when the change is negligible or no positive
    /// duration is known.
    /// </summary>
    private static double MaChange(HkRbcLiabilityChargeResult row, double delta, string scenario)
    {
        // Near-zero deltas return 0 without adding any note.
        if (Math.Abs(delta) < 1e-12)
        {
            return 0;
        }

        if (row.LiabilityDuration is not { } duration || duration <= 0)
        {
            row.CoverageNote = (row.CoverageNote + " No duration: the matching adjustment of the " + scenario + " scenario is not reflected.").Trim();
            return 0;
        }

        // A higher adjustment lowers the liability. Example: net estimate 1,000,000, duration 8
        // and delta 0.001 give −8,000. A negative estimate is floored at 0.
        double change = -Math.Max(0, row.NetCurrentEstimate) * duration * delta;
        // The format shows whole basis points with a sign, so a delta of 0.001 prints as +10.
        row.CoverageNote = (row.CoverageNote + $" Matching adjustment {delta * 10000:+0;−0} bp in the {scenario} scenario: {change:N0} (duration {duration:0.0})."
         ).Trim();

        return change;
    }

    /// <summary>
    /// Reads NetCurrentEstimate, so it must run after that value is set. It assigns MaSpreadChange
    /// and MaEquityChange rather than adding to them.
    /// </summary>
    private void CalculateMatchingAdjustmentChanges()
    {
        foreach (HkRbcLiabilityChargeResult row in _out.Liabilities.Where(x => x.LiabilityKind != "Other liability"))
        {
            if (!_liabilityLines.TryGetValue(row.LiabilityId, out HkRbcLiabilityLineInput line))
            {
                continue;
            }

            double? shared = row.MatchingAdjustment;
            // The same checks as the interest scenario: skip the row when it has no adjustment at
            // all, and warn when only scenario values are given.
            if (!(shared ?? line.MaSpreadStress ?? line.MaEquityStress).HasValue)
            {
                continue;
            }

            if (!shared.HasValue)
            {
                ScenarioMaWithoutBase(row);
                continue;
            }

            double sharedMa = shared.Value;
            if (line.MaSpreadStress is { } spreadMa && double.IsFinite(spreadMa))
            {
                row.MaSpreadChange = MaChange(row, spreadMa - sharedMa, "credit spread");
            }

            if (line.MaEquityStress is { } equityMa && double.IsFinite(equityMa))
            {
                row.MaEquityChange = MaChange(row, equityMa - sharedMa, "equity");
            }
        }
    }

    private void DescribeCurves(RegimeCurveSet curves)
    {
        List<string> described = [];
        List<string> anchored = [];
        // Each distinct non-empty normalized currency is visited once, in ordinal order, so the
        // summary text is stable.
        foreach (string currency in CanadaInterestRevaluation.Currencies(_run)
                     .Select(HkRbcItemCatalog.NormalizeCurrency)
                     .Where(c => c.Length > 0)
                     .Distinct()
                     .OrderBy(c => c, StringComparer.Ordinal))
        {
            bool own = curves.Has("HKRBC", currency, "RiskFree");
            bool up = curves.Has("HKRBC", currency, "AdverseUp");
            bool down = curves.Has("HKRBC", currency, "AdverseDown");
            // A currency counts as anchored only when all three HKRBC curves are supplied.
            bool stressedSupplied = own && up && down;
            if (stressedSupplied)
            {
                anchored.Add(currency);
            }

            // Picks the wording from which curves exist and whether the builder knows the currency
            // as specified.
            string stressed = stressedSupplied
                ? " with the supplied stressed curves"
                : own && (up || down)
                    ? " with one supplied stressed curve (the other from the r.47 shocks)"
                    : HkRbcRegulatoryCurveBuilder.Specified(currency) is not null
                        ? ", the r.47 stress factors to the last liquid point and the UFR × (1 ± 10%) beyond it, within 200 bp"
                        : ", the r.47 stress factors at every term, within 200 bp (not a specified currency: an approximation)";
            described.Add($"{currency}: {(own ? "HKRBC risk-free curve" : "the run's risk-free curve")}{stressed}");
            // Information only: the run's curve is still used for these currencies.
            if (!own && HkRbcRegulatoryCurveBuilder.Specified(currency) is null)
            {
                Issue("Information", "Market risk", currency,
                    $"{currency} is not a specified currency of Sch. 4: r.23(3) has the insurer use a specified risk-free yield curve it considers appropriate. Supply that curve as the HKRBC RiskFree curve of {currency} on RegimeCurves (with its AdverseUp and AdverseDown); until then the run's {currency} risk-free curve is used, with the r.47 factors at every term (an approximation).");
            }

            // Stressed curves without their own base curve are reported, and the run's curve with
            // the factor shocks is used instead.
            if (!own && (up || down))
            {
                Issue("Warning", "Market risk", currency, $"{currency} has HKRBC stressed curves but no HKRBC RiskFree curve: they are not used (the shocks would mix two base curves); the r.47 shocks are applied to the run's risk-free curve. Supply the RiskFree curve the stressed curves go with.");
            }
        }

        _stressedCurveCurrencies = anchored;
        // Left empty when the run has no currencies.
        S.InterestRateCurves = described.Count == 0
            ? string.Empty
            : $"Risk-free rates: {string.Join("; ", described)}. Derived stressed curves (r.47(2)–(4)): the base spot rates to the Sch. 4 last liquid point × (1 + the Table 2 factor; none on a negative rate), extrapolated by Smith–Wilson to the UFR × (1 ± 10%) at the Table 1 convergence point, each point within 200 bp of the base curve; for a swap currency the factors fall on the spot rates, whereas r.47(2)(a) stresses the observable par swap rates before the credit risk adjustment (an approximation: build or supply the stressed curves for the exact method).";
    }

    /// <summary>
    /// Accumulates four amounts per part and non-home currency. GetValueOrDefault supplies a zero
    /// tuple the first time a key is seen.
    /// </summary>
    private void AddPosition(string part, string currency, double assets, double assetsWithout, double liabilities, double derivatives,
        Dictionary<(string Part, string Currency), (double Assets, double AssetsWithout, double Liabilities, double Derivatives)> positions)
    {
        string normalized = HkRbcItemCatalog.NormalizeCurrency(currency);
        // Empty currencies and the home currency _home are skipped.
        if (normalized.Length == 0 || normalized == _home)
        {
            return;
        }

        var key = (part, normalized);
        var value = positions.GetValueOrDefault(key);
        positions[key] = (value.Assets + assets, value.AssetsWithout + assetsWithout, value.Liabilities + liabilities, value.Derivatives + derivatives);
    }

    /// <summary>
    /// Sums the chosen direction's changes, treating null as 0. Assets are weighted by Keep with
    /// withLac, while derivatives and SFTs are added unweighted. The result is the asset-side total
    /// and the liability total.
    /// </summary>
    private static (double Assets, double Liabilities) Interest(bool up, bool withLac, IEnumerable<HkRbcAssetChargeResult> assets,
        IEnumerable<HkRbcDerivativeChargeResult> derivatives, IEnumerable<HkRbcSftChargeResult> sfts, IEnumerable<HkRbcLiabilityChargeResult> liabilities) =>
        (assets.Sum(x => (up ? x.InterestUpChange : x.InterestDownChange).GetValueOrDefault() * Keep(x, withLac)) +
         derivatives.Sum(x => (up ? x.InterestUpChange : x.InterestDownChange).GetValueOrDefault()) +
         sfts.Sum(x => (up ? x.InterestUpChange : x.InterestDownChange).GetValueOrDefault()),
         liabilities.Sum(x => (up ? x.InterestUpChange : x.InterestDownChange).GetValueOrDefault()));

    /// <summary>
    /// The excess of Down over Up, floored at 0. For example, Up 5 and Down 12 give 7.
    /// </summary>
    internal static double InterestRateLoss((double Up, double Down) c) => Math.Max(0, c.Down - c.Up);

    /// <summary>
    /// Credit spread losses summed over assets, each weighted by Keep.
    /// </summary>
    private static double SpreadLoss(bool withLac, IEnumerable<HkRbcAssetChargeResult> assets) => assets.Sum(x => x.CreditSpreadLoss * Keep(x, withLac));

    /// <summary>
    /// Derivative equity losses are added only to the non-infrastructure total.
    /// </summary>
    private static double EquityLossOf(bool withLac, bool infrastructure, IEnumerable<HkRbcAssetChargeResult> assets, IEnumerable<HkRbcDerivativeChargeResult> derivatives) =>
        assets.Where(x => x.EligibleInfrastructureEquity == infrastructure).Sum(x => x.EquityLoss * Keep(x, withLac)) +
        (infrastructure ? 0 : derivatives.Sum(x => x.EquityLoss));

    /// <summary>
    /// Spreads equityLiability across the eligible and ineligible totals in proportion to their
    /// losses.
    /// </summary>
    private (double Charge, double EligibleEquity, double IneligibleEquity) EquityCharge(bool withLac, double rhoInfrastructure,
        IEnumerable<HkRbcAssetChargeResult> assets, IEnumerable<HkRbcDerivativeChargeResult> derivatives, double equityLiability)
    {
        double eligible = EquityLossOf(withLac, true, assets, derivatives);
        double ineligible = EquityLossOf(withLac, false, assets, derivatives);
        double equityTotal = eligible + ineligible;
        // When the total is about zero, the share is 0, so the whole liability offset goes to the
        // ineligible part.
        double eligibleShare = Math.Abs(equityTotal) > 1e-12 ? eligible / equityTotal : 0;
        double ownEligible = Math.Max(0, eligible + equityLiability * eligibleShare);
        // Example: eligible 30, ineligible 70, equityLiability −20 give share 0.3, 24 and 56.
        // Without Amended the charge is max(0, 100 − 20) = 80; with it, the two parts go through
        // HkRbcFactors.Pair with rhoInfrastructure.
        double ownIneligible = Math.Max(0, ineligible + equityLiability * (1 - eligibleShare));
        return !Amended
            ? (Math.Max(0, equityTotal + equityLiability), ownEligible, ownIneligible)
            : (HkRbcFactors.Pair(ownEligible, ownIneligible, rhoInfrastructure), ownEligible, ownIneligible);
    }

    /// <summary>
    /// Sums Loss over market risk rows with the given risk and direction. With usedOnly, only rows
    /// marked UsedInAggregation count.
    /// </summary>
    private double Risk(string risk, string direction, bool usedOnly = false) =>
        _out.MarketRisks.Where(x => x.Risk == risk && x.Direction == direction && (!usedOnly || x.UsedInAggregation)).Sum(x => x.Loss);

    private void AddComponent(string id, string group, string text, double amount, string note = "")
    {
        // Order is 1-based and follows the order of the calls.
        _out.Components.Add(new CanadaComponentResult
        {
            Order = _out.Components.Count + 1, ComponentId = id, Group = group, Component = text, Amount = amount, Note = note
        });
    }

    /// <summary>
    /// Each block's value is reduced by its FdbAbsorption. For example, 100 with absorption 0.25
    /// counts as 75.
    /// </summary>
    private static double NetOfFdb(Func<LifeBlock, double> f, IEnumerable<LifeBlock> list) => list.Sum(b => f(b) * (1 - b.Row.FdbAbsorption));

    /// <summary>
    /// Charges the premium growth above the prior-period item named by key.
    /// </summary>
    private double GrowthCharge(List<HkRbcLiabilityChargeResult> rows, string key, Func<double> factorOf, out string note)
    {
        note = string.Empty;
        // A missing item or no rows gives 0 and an empty note without calling factorOf.
        if (_inputs.Item(key) is not { } prior || rows.Count == 0)
        {
            return 0;
        }

        double factor = factorOf();
        // The ! assumes the book always has a growth threshold.
        double growth = HkRbcFactors.OperationalGrowthThreshold(_book)!.Value;
        double premium = rows.Sum(x => x.GrossPremium12m);
        // Example: premium 1,200, growth 0.2 and prior 900 give 1,200 − 1,080 = 120. A factor of
        // 0.05 then returns 6. A negative prior is floored at 0.
        double contribution = Math.Max(0, premium - (1 + growth) * Math.Max(0, prior));
        note = $"premium growth: {factor:P2} × max(0, {premium:N0} − {1 + growth:0.00} × {prior:N0} ({key}))";
        return factor * contribution;
    }

    /// <summary>
    /// One part's interest rate changes: up and down shocks, each run with and without
    /// loss-absorbing capacity, as (interest-sensitive assets, liabilities) changes.
    /// </summary>
    private sealed record MarketPart(
        string Name,
        (double InterestChange, double LiabilityChange) UpWith,
        (double InterestChange, double LiabilityChange) DownWith,
        (double InterestChange, double LiabilityChange) UpWithout,
        (double InterestChange, double LiabilityChange) DownWithout);

    /// <summary>
    /// The loss under one interest rate shock: the rise in liabilities less the change in the
    /// interest-sensitive assets, floored at 0.
    /// </summary>
    private static double Loss((double InterestChange, double LiabilityChange) c) => Math.Max(0, c.LiabilityChange - c.InterestChange);
}
