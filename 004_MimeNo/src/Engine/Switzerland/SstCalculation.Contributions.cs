/*
 * Measures how much each position, module and input row contributes to the tail of the simulated
 * result, as the negated mean of its value over the tail rows of deltaRBC (and, for market
 * figures, of market.all as well). Each position's value is rebuilt on those rows from pooled
 * instrument sources, delta and gamma terms and participation shares. Credit parts are then added
 * from the Merton tail means and the Basel exposures. The figures are written onto the Assets,
 * Trades, Liabilities, life-factor, scenario and module rows, and the unallocated remainders
 * become attribution lines checked against the target capital. AllocateNonLife must fill
 * _nonLifeBlockTail before the liabilities loop reads it.
 */
using System.Globalization;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

internal sealed partial class SstCalculation
{
    // Contributions --------------------------------------------------------
    //
    // Each position's tail contribution is the mean of its simulated value
    // over the rows of the aggregate tail. The market-model tail and the
    // deltaRBC tail are both measured.

    private void CalculateContributions()
    {
        var r = _result;
        var table = r.Table;
        int n = table.Count;
        // tail holds the deltaRBC rows that SstNumerics.TailRows returns for 0.01; tailMarket
        // holds the same for market.all, and only the TailMarket figures and MarketRows use it.
        int[] tail = SstNumerics.TailRows(table["deltaRBC"], 0.01);
        int[] tailMarket = SstNumerics.TailRows(table["market.all"], 0.01);
        // With no deltaRBC tail rows nothing is computed or written. This also keeps the division
        // by tail.Length in the scenario shares from seeing zero.
        if (tail.Length == 0) return;
        // The rows the contributions are measured on: the aggregate deltaRBC
        // tail plus the market-model tail.
        int[] rows = tail.Concat(tailMarket).Distinct().OrderBy(x => x).ToArray();
        // index maps a table row number to its slot in the compact per-row vectors built below.
        // For example, rows = [3, 17, 42] gives index[17] = 1. Every vector here has rows.Length
        // entries, so lookups by table row go through index.
        var index = new Dictionary<int, int>();
        for (int k = 0; k < rows.Length; k++) index[rows[k]] = k;
        // Factor values are kept only on the measured rows; a covariance factor without a
        // "market."-prefixed column reads as zero on every row.
        var factorValues = new Dictionary<string, double[]>(StringComparer.Ordinal);
        foreach (string f in r.Market.Covariance.Names)
        {
            double[]? column = r.Factors.Columns.TryGetValue("market." + f, out var c) ? c : null;
            factorValues[f] = rows.Select(x => column is null ? 0 : column[x]).ToArray();
        }
        var sourceValues = new Dictionary<string, double[]>(StringComparer.Ordinal);
        foreach (var inst in r.Market.Instruments["all"])
        {
            // Instruments are pooled by the input row they came from, so the key decides which
            // instruments share one source vector; keywords outside the switch are skipped.
            string? key = inst.Source.Keyword switch
            {
                "instrumentFixedIncome" => $"FI|{inst.Source.Row}|{inst.Source.Time}",
                "instrumentAsset" => $"AP|{inst.Source.Row}",
                "instrumentLiability" => $"LI|{inst.Source.Currency}|{inst.Source.Time}",
                "instrumentFX_Forward" => $"FX|{inst.Source.Row}",
                "MVM_CashFlows" => "MVM",
                _ => null
            };
            if (key is null) continue;
            // Instruments with the same key add into one vector; for example, two liability
            // instruments with the same currency and time sum into one "LI|" series.
            if (!sourceValues.TryGetValue(key, out var vector)) sourceValues[key] = vector = new double[rows.Length];
            // The lambda reads k, and Value calls it before the loop moves on, so each row's
            // factor values are the ones used. Unknown factor names read as 0.
            for (int k = 0; k < rows.Length; k++) vector[k] += SstMarketModel.Value(inst, f => factorValues.TryGetValue(f, out var values) ? values[k] : 0, true);
        }
        // Filled lazily by PositionValues, so each delta name's loadings are read from the model
        // once and reused for every position.
        var deltaMaps = new Dictionary<string, (string Est, double Scale)[]>(StringComparer.Ordinal);
        double participationTotal = _model.Num("participationValue");
        // The participation module's change in value per row; with a zero participation value the
        // whole participation series stays zero.
        double[] participation = rows.Select(x => participationTotal == 0 ? 0 : table["market.participation", x]).ToArray();

        // Position tail contributions, on the market-model tail and on the
        // target-capital tail.
        double positionTail = 0;
        // Contributions are negated tail means, so a position that loses on average over the tail
        // rows gets a positive contribution. index covers the union of both tails, so either
        // tail's rows can be looked up.
        foreach (var position in _positions)
        {
            double[] values = PositionValues(position, sourceValues, deltaMaps);
            position.TailMarket = -TailMean(k => values[index[k]], tailMarket);
            position.TailTarget = -TailMean(k => values[index[k]], tail);
            // Only the target-tail figures are summed; the market residual check further down
            // compares this sum with the market.all component.
            positionTail += position.TailTarget;
        }

        // The row map translates each deltaRBC tail row into a row of the Merton credit
        // simulation. Without a "creditMerton" map the array is empty and the Merton block is
        // skipped.
        int[] mertonRows = r.RowMaps.TryGetValue("creditMerton", out var mertonMap) ? tail.Select(x => mertonMap[x]).ToArray() : [];

        if (_merton.Count > 0 && mertonRows.Length > 0)
        {
            // ToDictionary needs each Row to appear once in the tail means, since it throws on a
            // duplicate key.
            var tails = SstCredit.TailMeans(r.Input, new SstFxRates(r.Input), n, _seed, mertonRows, _ct)
                .ToDictionary(x => x.Row);
            foreach (var merton in _merton)
            {
                if (!tails.TryGetValue(merton.Row, out var m)) continue;
                // A gain on the risk side is a loss on the Own Funds side: the
                // credit part of the target-capital tail contribution, negated.
                double value = -(m.Default + m.Migration);
                merton.Position.TailCredit += value;
                // A counterparty result is created and stored on its first Merton entry; later
                // entries for the same counterparty accumulate into it.
                var counterparty = _counterpartyResults.GetValueOrDefault(merton.Counterparty) ?? (_counterpartyResults[merton.Counterparty] = new SstCounterpartyResult
                {
                    CounterpartyId = merton.Counterparty,
                    RatingClass = _counterpartyClass.GetValueOrDefault(merton.Counterparty)
                });
                ++counterparty.Positions;
                counterparty.MarketValue += Rep(merton.MarketValue * ModelFx(merton.Currency, _sst));
                counterparty.TailContributionDefault += Rep(-m.Default);
                counterparty.TailContributionMigration += Rep(-m.Migration);
            }
        }

        // The Basel rest tail is spread over the non-mortgage exposures by exposure × risk weight,
        // and mortgages get riskFactor × weight instead. Example: basel = -30, other = 200 and a
        // weight of 50 give -(-30)·50/200 = 7.5. With other = 0 every non-mortgage position gets
        // 0.
        double basel = TailMean(k => table["credit.Basel.Rest", k], tail);
        double other = _basel.Where(x => !x.Mortgage).Sum(x => x.Exposure * x.RiskWeight);
        double riskFactor = _model.Num("param_creditRiskFactor");
        foreach (var position in _basel)
        {
            double weighted = position.Exposure * position.RiskWeight;
            double value = position.Mortgage ? riskFactor * weighted : other > 0 ? -basel * weighted / other : 0;
            // A Basel entry without a linked position still counts in other, but its share goes
            // unassigned and ends up in the "SST tab Basel exposures" line.
            if (position.Position is not null) position.Position.TailCredit += value;
        }

        // Export the Assets rows' contributions and collect what the rows carry.
        double actionCredit = 0, actionTarget = 0, lifeOnBlocks = 0, nonLifeOnBlocks = 0;
        // Assets rows are matched to positions by "Asset|" plus the id; unmatched rows keep their
        // values and add nothing to actionCredit or actionTarget.
        foreach (var row in _out.Assets)
        {
            if (!_positionByOwner.TryGetValue("Asset|" + row.AssetId, out var p)) continue;
            actionCredit += p.TailCredit;
            actionTarget += p.TailTarget;
            row.TailContributionMarket = Rep(p.TailMarket);
            row.TailContributionCredit = Rep(p.TailCredit);
            row.TailContributionMarketInTarget = Rep(p.TailTarget);
            row.TailContributionTarget = row.TailContributionMarketInTarget + row.TailContributionCredit;
            // The implied spread comes from the first fixed-income pool holding this very position
            // (compared by reference), when the market model holds a spread for that pool's row.
            var fi = _fiRows.Values.FirstOrDefault(x => x.Members.Any(m => ReferenceEquals(m.Position, p)));
            if (fi is not null && r.Market.FixedIncomeSpreads.TryGetValue(fi.Row, out double implied)) row.ImpliedSpread = implied;
        }

        foreach (var row in _out.Trades)
        {
            // Every trade kind other than "Derivative" is looked up as a securities-financing
            // position.
            string owner = row.TradeKind == "Derivative" ? "Derivative" : "Securities financing";
            if (!_positionByOwner.TryGetValue(owner + "|" + row.TradeId, out var p)) continue;
            actionTarget += p.TailTarget;
            actionCredit += p.TailCredit;
            row.TailContributionMarket = Rep(p.TailMarket);
            row.TailContributionCredit = Rep(p.TailCredit);
            row.TailContributionMarketInTarget = Rep(p.TailTarget);
            row.TailContributionTarget = row.TailContributionMarketInTarget + row.TailContributionCredit;
            // Factor gives 0 for a name not in the covariance (IndexOf = -1), so that factor's
            // term is 0.
            if (p.Gamma.Count > 0)
            {
                // The one-standard-deviation term, ½·gamma·σ², per risk factor.
                var names = r.Market.Covariance.Names;
                // The keys are the factor names. Example: Γ = 2 and σ = 10 give ½·2·100 = 100.
                var terms = p.Gamma.OrderBy(x => x.Key, StringComparer.Ordinal)
                    .Select(x => (Factor: x.Key, Term: 0.5 * x.Value * Math.Pow(Factor(names.IndexOf(x.Key), x.Key), 2)))
                    .ToList();
                // The terms are ordered ordinally and formatted with the invariant culture, so the
                // text does not depend on the machine's locale.
                row.GammaTerms = string.Join("; ", terms.Select(x => x.Factor + " " + x.Term.ToString("N0", CultureInfo.InvariantCulture)));
                row.ConvexityOneSigma = terms.Sum(x => x.Term);
                row.CoverageNote += $" Gamma terms at a one-standard-deviation move, ½ × Γ × σ² ({(S.GammaTermsIncluded ? "in the market model" : "diagnostic only")}): {row.GammaTerms}.";
            }
        }

        // The life factors' tail contributions; each liability's share of a
        // factor is its blocks' change in RTK over the factor's exposure.
        var lifeFactorTail = LifeFactorNames.ToDictionary(
            f => f,
            f => table.Columns.ContainsKey("life." + f)
                ? -TailMean(k => table["life." + f, k], tail)
                : 0d, StringComparer.Ordinal);
        // A life factor without a "life."-prefixed column in the table gets 0. The lookup requires
        // every LifeFactors row's Factor to be in LifeFactorNames.
        foreach (var f in _out.LifeFactors) f.TailContribution = Rep(lifeFactorTail[f.Factor]);

        double nonlife = -TailMean(k => table["nonlife.all", k], tail);
        // Must run before the liabilities loop, which reads the per-block non-life amounts it
        // stores.
        AllocateNonLife(tail);
        foreach (var l in _out.Liabilities)
        {
            // Any liability kind other than "Other liability" is looked up as a "Liability"
            // position.
            string owner = l.LiabilityKind == "Other liability" ? "Other liability" : "Liability";
            if (!_positionByOwner.TryGetValue(owner + "|" + l.LiabilityId, out var p)) continue;
            l.TailContributionMarket = Rep(p.TailMarket);
            actionTarget += p.TailTarget;
            actionCredit += p.TailCredit;
            double life = 0;
            foreach (string f in LifeFactorNames)
            {
                // A liability's share of a life factor is the factor's tail × its own counted
                // blocks' ChangeInRtk ÷ the factor's exposure. Example: tail 40, blocks 5 and
                // exposure 20 give 10. blocksOfFactor serves only as a zero check. First requires
                // a LifeFactors row for each name.
                double blocksOfFactor = _out.LifeBlocks.Where(x => x.Factor == f && x.Counted).Sum(x => x.ChangeInRtk);
                double totalExposure = _out.LifeFactors.First(x => x.Factor == f).Exposure;
                if (totalExposure == 0) continue;
                double blockShare = _out.LifeBlocks.Where(x => x.Factor == f && x.Counted && x.LiabilityId == l.LiabilityId).Sum(x => x.ChangeInRtk);
                if (blockShare == 0 || blocksOfFactor == 0) continue;
                double share = lifeFactorTail[f] * blockShare / totalExposure;
                life += share;
                lifeOnBlocks += share;
            }
            double nonLife = _nonLifeBlockTail.GetValueOrDefault(l.LiabilityId);
            nonLifeOnBlocks += nonLife;
            double reinsurance = 0;
            // The reinsurance position tied to this liability folds its credit and target parts
            // into the liability's reinsurance figure and into the itemised totals.
            if (_positionByOwner.TryGetValue("Reinsurance|" + l.LiabilityId, out var reinsurancePosition))
            {
                reinsurance = reinsurancePosition.TailCredit + reinsurancePosition.TailTarget;
                actionTarget += reinsurancePosition.TailTarget;
                actionCredit += reinsurancePosition.TailCredit;
            }
            // Unlike on the Assets and Trades rows, the liability's market-in-target figure
            // already includes its credit part.
            l.TailContributionMarketInTarget = Rep(p.TailTarget + p.TailCredit);
            l.TailContributionLife = Rep(life);
            l.TailContributionNonLife = Rep(nonLife);
            l.TailContributionReinsurance = Rep(reinsurance);
            l.TailContributionTarget = l.TailContributionMarketInTarget + l.TailContributionLife + l.TailContributionNonLife + l.TailContributionReinsurance;
        }

        // A scenario's contribution is its share of tail rows times its effect, negated. Example:
        // 5 of 50 tail rows carry id 2 and effect -100, giving -(5·-100)/50 = 10. The id is
        // matched to the scenario's position in CombinedScenarios after rounding.
        if (r.Factors.Columns.TryGetValue("scenario.scenarioId", out var ids))
        {
            foreach (var s in _out.Scenarios)
            {
                int k = r.CombinedScenarios.ToList().FindIndex(x => string.Equals(x.Label, s.Label, StringComparison.Ordinal));
                if (k < 0) continue;
                double effect = r.CombinedScenarios[k].Effect;
                s.TailContribution = Rep(-tail.Count(x => Math.Round(ids[x]) == k) * effect / tail.Length);
            }
        }

        var components = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            ["market.all"] = -TailMean(k => table["market.all", k], tail),
            ["credit.all"] = -TailMean(k => table["credit.all", k], tail),
            ["life.all"] = -TailMean(k => table["life.all", k], tail),
            ["nonlife.all"] = nonlife,
            ["health.all"] = -TailMean(k => table["health.all", k], tail),
            ["deltaRBC"] = -TailMean(k => table["deltaRBC", k], tail),
            ["insurance.all"] = -TailMean(k => table["insurance.all", k], tail),
            ["credit.Basel.Hypothek"] = -TailMean(k => table["credit.Basel.Hypothek", k], tail),
            ["credit.Basel.Rest"] = -TailMean(k => table["credit.Basel.Rest", k], tail),
            ["credit.Merton.all"] = -TailMean(k => table["credit.Merton.all", k], tail),
            ["market.participation"] = -TailMean(k => participation[index[k]], tail)
        };
        foreach (string f in LifeFactorNames) components["life." + f] = lifeFactorTail[f];
        // Module rows whose key has no component keep their previous contribution.
        foreach (var module in _out.Modules) if (components.TryGetValue(module.Key, out double c)) module.TailContribution = Rep(c);

        // Whatever remains after the positions, the MVM source and the participation line is
        // reported, using a tolerance of 1e-6 × max(1, |market.all|). For market.all = 1000 that
        // is 0.001.
        double marketResidual = components["market.all"] - positionTail;
        double mvm = sourceValues.TryGetValue("MVM", out double[]? mvmSeries) ? -TailMean(k => mvmSeries![index[k]], tail) : 0;
        // The ParticipationValue item takes its fraction of the participation total of the
        // participation component; this part sits on no position.
        double participationLine = participationTotal != 0 ? Mio(Item("ParticipationValue")) / participationTotal * components["market.participation"] : 0;
        double markedResidual = marketResidual - mvm - participationLine;
        if (Math.Abs(markedResidual) > 1e-6 * Math.Max(1, Math.Abs(components["market.all"])))
            Issue("Information", "Contributions", string.Empty, $"{Rep(markedResidual):N0} of the market tail contribution is not attributed to a position (rounding of the shares).");

        double scenarioTail = table.Columns.ContainsKey("scenario.all") ? -TailMean(k => table["scenario.all", k], tail) : 0;
        // The "Items" lines sum the exported rows. Each "Not on an item" line is a module tail
        // minus what those rows carried, and the deterministic lines are tail means of fixed table
        // columns.
        Attribute("Items", "Holdings", Mio(_out.Assets.Sum(x => x.TailContributionTarget)), "Market and credit risk of the Assets rows (their SST_ treatment).");
        Attribute("Items", "Derivatives and financing trades", Mio(_out.Trades.Sum(x => x.TailContributionTarget)), "Market and counterparty risk of the trades.");
        Attribute("Items", "Liabilities", Mio(_out.Liabilities.Sum(x => x.TailContributionTarget)), "Market risk of the insurance cash flows and other liabilities, the life and non-life risk of the blocks and the reinsurance credit risk.");
        Attribute("Not on an item", "Market risk — MVM cash flows, participations and rounding", components["market.all"] - actionTarget, "The market risk not carried by a row (the MVM cash flows in the market model, the ParticipationValue item, rounding of the pooled rows).");
        Attribute("Not on an item", "Credit risk — SST tab Basel exposures", components["credit.all"] - actionCredit, "Basel exposures entered on the SST tab.");
        Attribute("Not on an item", "Life risk — additions on the SST tab", components["life.all"] - lifeOnBlocks, "The LifeAddition items (exposures not on the projected blocks).");
        Attribute("Not on an item", "Non-life risk — lines without blocks", nonlife - nonLifeOnBlocks, "Non-life lines entered on the SST tab without a matching liability block, the distribution or lognormal mode.");
        Attribute("Not on an item", "Health risk", components["health.all"], "Individual health (EK), collective daily allowance (KTG) and the health scenarios.");
        Attribute("Not on an item", "Scenarios", scenarioTail, "The FINMA and own scenarios drawn in the tail rows (Aggregation §5).");
        Attribute("Deterministic", "Expected financial result", FieldValue("expectedFinancialResult"), "Deducted from the target capital (Marktrisiko §4.2).");
        Attribute("Deterministic", "Expected insurance result", FieldValue("expectedInsuranceResult"), "Deducted from the target capital.");
        Attribute("Deterministic", "Run-off and additional effects", FieldValue("additionalEffects"), "RTK going concern − RTK run-off (the SST fixed-cost provision of life insurers, Leben §3.3.2) + AdditionalEffectsOnTc.");
        Attribute("Deterministic", "Cost of capital of the current year", FieldValue("effectCoC"), "The MVM's current-year cost of capital (Aggregation §6).");
        Attribute("Deterministic", "RAK maturing within 12 months", FieldValue("effectRAK"), "ValueRak.");

        double itemised = _out.Attribution.Sum(x => x.Amount);
        // Any gap below the relative tolerance is stored as 0, so a nonzero AttributionGap always
        // comes with the Information issue.
        double gap = itemised - S.TargetCapital;
        S.AttributionGap = Math.Abs(gap) > 1e-6 * Math.Max(1, Math.Abs(S.TargetCapital)) ? gap : 0;
        if (S.AttributionGap != 0) Issue("Information", "Contributions", string.Empty, $"The tail contributions add up to {itemised:N0}; the target capital is {S.TargetCapital:N0} (difference {S.AttributionGap:N0}).");

        // MarketRows gets the same compact vectors and index, so its row lookups match those used
        // above.
        MarketRows(sourceValues, rows, index, tail, tailMarket, participation);
        // Counterparties are ranked by default plus migration contribution, largest first, and
        // Order is 1-based.
        _out.Counterparties.AddRange(_counterpartyResults.Values
            .OrderByDescending(x => x.TailContributionDefault + x.TailContributionMigration)
            .Select((x, i) => { x.Order = i + 1; return x; }));

        // A missing column gives 0 rather than an error, so a deterministic line without its field
        // shows as zero.
        double FieldValue(string field) => table.Columns.ContainsKey(field) ? -TailMean(k => table[field, k], tail) : 0;

        void Attribute(string group, string item, double amount, string description) =>
            _out.Attribution.Add(new SstAttributionResult { Group = group, Source = item, Amount = amount, Note = description });

        // A position's simulated value on the measured rows: its shares of the pooled rows, its
        // delta terms on the factors they load on, its gamma terms where the market model carries
        // them, and its part of the participations.
        double[] PositionValues(Position position, Dictionary<string, double[]> sources, Dictionary<string, (string Est, double Scale)[]> maps)
        {
            // Pieces weight the pooled source vectors; a piece whose key has no source vector adds
            // nothing.
            var values = new double[rows.Length];
            foreach (var (key, weight) in position.Pieces)
                if (sources.TryGetValue(key, out var source))
                    for (int k = 0; k < values.Length; k++) values[k] += weight * source[k];
            foreach (var (name, exposure) in position.Delta)
            {
                if (!maps.TryGetValue(name, out var map)) maps[name] = map = DeltaMap(name);
                foreach (var (est, scale) in map)
                    if (factorValues.TryGetValue(est, out var factor))
                        for (int k = 0; k < values.Length; k++) values[k] += exposure * scale * factor[k];
            }
            // Each gamma instrument's value per unit of its exposure is scaled by the position's
            // gamma; instruments with zero exposure are filtered out before the division.
            if (S.GammaTermsIncluded)
                foreach (var (name, gamma) in position.Gamma)
                    foreach (var instrument in r.Market.GammaInstruments.Where(x => x.Source.Name == name && x.Exposure != 0))
                        for (int k = 0; k < values.Length; k++)
                            values[k] += gamma / instrument.Exposure * SstMarketModel.Value(instrument, f => factorValues.TryGetValue(f, out var v) ? v[k] : 0, true);
            // The position's participation is its fraction of participationTotal applied to the
            // participation series, skipped when either is zero.
            if (position.Participation != 0 && participationTotal != 0)
                for (int k = 0; k < values.Length; k++) values[k] += position.Participation / participationTotal * participation[k];
            return values;
        }

        // The factor loadings of one delta term per unit of exposure, read from the market model's
        // instruments of its row (a delta on a currency pair loads on two factors).
        (string Est, double Scale)[] DeltaMap(string name)
        {
            // Each loading is scaled by the instrument's exposure over the row's total. Example: a
            // total of 100 and instruments of 60 and 40 with scale 1 give loadings of 0.6 and 0.4.
            var row = _model.Table("instrumentDelta").FirstOrDefault(x => x.Text("name") == name);
            double total = row?.Num("exposure", 0) ?? 0;
            if (row is null || total == 0) return [];
            return r.Market.Instruments["all"]
                .Where(x => x.Source.Keyword == "instrumentDelta" && x.Source.Row == row.RowNumber)
                .SelectMany(x => x.Loadings.Select(l => (l.Factor, l.Scale * x.Exposure / total)))
                .ToArray();
        }
    }

    /// <summary>The standard deviation of a market risk factor, from the diagonal of the market
    /// covariance; 0 for a factor the covariance does not hold.</summary>
    private double Factor(int index, string name) =>
        index < 0 ? 0 : Math.Sqrt(_result!.Market.Covariance[name, name]);

    /// <summary>
    /// Splits the non-life tail contribution over the lines: the simulated
    /// standalone lines get their own tail means, the remainder is shared by
    /// each line's covariance share. A line's amount is then divided over its
    /// liability blocks by their net nominal (equally where that is zero).
    /// </summary>
    private void AllocateNonLife(int[] tail)
    {
        // Without non-life data or a result, nothing is allocated and _nonLifeBlockTail stays as
        // it is.
        if (_nonLife is null || _result is null) return;
        var table = _result.Table;
        int n = table.Count;
        double nonLife = -LineTailMean(k => table["nonlife.all", k]);
        var lineTails = new Dictionary<string, double>(StringComparer.Ordinal);
        double remaining = nonLife;
        if (_nonLifeSimulation is { } nonLifeSimulation && _result.RowMaps.TryGetValue("nonlife", out var map))
        {
            // The simulated line values are read through this seeded permutation and the "nonlife"
            // row map, so order[map[k]] picks the value matching table row k.
            var order = new SstRandom(_seed, "NonLife", 0).Permutation(n);
            // The standalone lines first; what they take is removed from the
            // remainder shared by the covariance lines.
            foreach (var (code, values) in nonLifeSimulation.Item2)
            {
                // Each standalone line is centred on its own mean before its tail mean is taken.
                double mean = values.Average();
                double tailMean = LineTailMean(k => values[order[map[k]]] - mean);
                lineTails[code] = tailMean;
                remaining -= tailMean;
            }
        }
        foreach (var line in _nonLife.Lines)
        {
            // A line gets its standalone tail plus its covariance share of the remainder. Example:
            // a non-life tail of 100, standalone lines taking 30 and a share of 0.4 give 28 for a
            // covariance line.
            double lineTail = lineTails.GetValueOrDefault(line.Data.Code) + remaining * line.CovarianceShare;
            if (_out.NonLifeLines.FirstOrDefault(x => x.Code == line.Data.Code) is { } export) export.TailContribution = Rep(lineTail);
            var blocks = _liabilities.Where(x => x.Business == "Non-life" && SstItemCatalog.NonLifeLineCode(x.Row.Line) == line.Data.Code).ToList();
            // Block weights are net nominal sums floored at zero. Example: weights 30 and 10 split
            // a line of 20 into 15 and 5. A line with no blocks assigns nothing.
            var weights = blocks.Select(x => Math.Max(0, x.NominalNet.Sum())).ToList();
            double total = weights.Sum();
            for (int k = 0; k < blocks.Count; k++) _nonLifeBlockTail[blocks[k].Input.Id] = total > 0 ? lineTail * weights[k] / total : lineTail / blocks.Count;
        }

        double LineTailMean(Func<int, double> value) => TailMean(value, tail);
    }
}
