using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

internal sealed partial class SstCalculation
{
    /// <summary>
    /// Revalues the items marked for delta revaluation per rate delta currency and
    /// maturity band on shifted curves, and adds the results to the delta terms.
    /// </summary>
    private void ComputeDeltaTerms()
    {
        // Without any items marked for delta revaluation there is nothing to revalue, so the run
        // copy and the per-band revaluations are skipped entirely.
        if (_deltaRevaluation.Count is 0)
            return;
        // The copy is cut down below so each shifted-curve revaluation only values the marked
        // items; the filtered collections are assigned to the copy, and _run itself is not
        // assigned to here.
        var run = _run.ShallowCopy();
        var assetIds = _deltaRevaluation.Where(x => x.tag is "Asset")
            .Select(x => x.name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var derivativeIds = _deltaRevaluation.Where(x => x.tag is "Derivative")
            .Select(x => x.name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sftIds = _deltaRevaluation.Where(x => x.tag is "Securities financing")
            .Select(x => x.name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var otherIds = _deltaRevaluation.Where(x => x.tag is "Other liability")
            .Select(x => x.name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        run.Derivatives = [.. _run.Derivatives.Where(x => derivativeIds.Contains(x.Id))];
        run.SecuritiesFinancingTransactions =
            [.. _run.SecuritiesFinancingTransactions.Where(x => sftIds.Contains(x.Id))];
        // Assets that a kept securities financing transaction refers to as underlying, collateral
        // or cash collateral reinvestment are kept too, even when not marked, so the transaction
        // can be valued; blank references are dropped.
        var referenced = run.SecuritiesFinancingTransactions.SelectMany(x => new[]
        {
            x.UnderlyingAssetId ?? "", x.CollateralAssetId ?? "", x.CashCollateralReinvestmentAssetId ?? ""
        }).Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        run.Assets = [.. _run.Assets.Where(x => assetIds.Contains(x.Id) || referenced.Contains(x.Id))];
        run.OtherLiabilities = [.. _run.OtherLiabilities.Where(x => otherIds.Contains(x.Id))];
        // Liabilities are emptied so they contribute nothing to the delta terms; only other
        // liabilities are revalued on the liability side.
        run.Liabilities = [];
        // One entry per rate delta currency derived from the marked items' rows; ordinal distinct
        // means each currency is revalued once for every band.
        var currencies = _deltaRevaluation.Select(x => RateCurrency(SstFactors.RowCurrency(x.Item3)))
            .Distinct(StringComparer.Ordinal).ToList();
        var failures = new HashSet<string>(StringComparer.Ordinal);
        var uncovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in currencies)
        {
            // The shift size depends on the book and the target currency and is the same for all
            // bands of that currency.
            var shift = SstFactors.RateDeltaShift(_book, target);
            foreach (var (_, name, from, to) in Bands)
            {
                _ct.ThrowIfCancellationRequested();
                // The builder shifts only the target currency's curve over the band from "from" to
                // "to"; the other curves are passed through ShiftedCurve with the same arguments.
                var builder = new Canada.CanadaInterestRevaluation.CurveBuilder(
                    (c, t, s) => ShiftedCurve(c, t, s, target, shift, from, to));
                Canada.CanadaRevaluation result;
                try
                {
                    // A regime calculation failure skips just this currency and band and is
                    // recorded; any other exception propagates.
                    result = Canada.CanadaInterestRevaluation.Revalue(run, _shared, builder, null);
                }
                catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
                {
                    failures.Add(ex.Message);
                    continue;
                }
                foreach (var warning in result.Failures)
                    failures.Add(warning);
                foreach (var uncoveredCurrency in result.UncoveredCurrencies)
                    uncovered.Add(uncoveredCurrency);
                var term = target + " " + name;
                // Assets, derivatives and securities financing add their revalued change with sign
                // +1, other liabilities with -1, all under the term "<currency> <band name>".
                AddDelta("Asset", result.Assets, 1, term);
                AddDelta("Derivative", result.Derivatives, 1, term);
                AddDelta("Securities financing", result.Sfts, 1, term);
                AddDelta("Other liability", result.OtherLiabilities, -1, term);
            }

            // The delta term of each revalued item is its change in value per unit move of the
            // rate, the central difference of the up and down revaluations over twice the shift.
            void AddDelta(string kind, Dictionary<string, Canada.CanadaRevaluedValue> values, int sign, string term)
            {
                foreach (var (id, value) in values)
                    if (_positionByOwner.TryGetValue(kind + "|" + id, out var p))
                        this.AddDelta(p, term, sign * Mio(value.Up - value.Down) / (2 * shift));
            }
        }
        // Currencies without a risk-free curve are reported once each, however many bands hit
        // them.
        foreach (var target in uncovered)
            Issue("Warning", "Delta terms", target,
                "No risk-free curve for " + target + " in the run: the rate sensitivities of its delta-modelled items are left out.");
        // At most ten distinct failure messages are reported, to keep the issue list short.
        foreach (var failure in failures.Take(10))
            Issue("Warning", "Delta terms", string.Empty, "Not revalued for the rate delta terms: " + failure);
    }

    /// <summary>
    /// The rate of a curve point on the curves of one delta revaluation: the curves whose rate
    /// delta currency is the target are moved up and down by the shift on the maturities of the
    /// band [from, to); every other point keeps the market rate.
    /// </summary>
    private static (double Base, double Up, double Down) ShiftedCurve(string currency, double term,
        Func<double, double> marketRiskFree, string target, double shift, double from, double to)
    {
        double rate = marketRiskFree(term);
        bool shifted = RateCurrency(SstFactors.RowCurrency(currency)) == target && term >= from && term < to;
        return (rate, shifted ? rate + shift : rate, shifted ? rate - shift : rate);
    }

    /// <summary>
    /// Writes the asset, fixed-income, liability, FX forward, delta and gamma tables
    /// into the model, and records each position's share of the fixed-income and
    /// liability rows.
    /// </summary>
    private void WriteMarketTables()
    {
        _model.Objects["instrumentAsset"] = _assetRows.Select(x => x.Row).ToList();
        var fixedIncome = new List<SstRow>();
        foreach (var f in _fiRows.Values.OrderBy(x => x.Row))
        {
            // Flows are kept for times 1 to 50; a time with a zero flow writes no row, and index 0
            // of Cf is never read.
            for (int t = 1; t <= 50; t++)
                if (f.Cf[t] != 0)
                {
                    var source = new SstRow { RowNumber = f.Row };
                    source["currency"] = f.Currency;
                    source["rating"] = f.Class;
                    source["marketValue"] = f.MarketValue;
                    source["spread"] = null;
                    source["time"] = (double)t;
                    source["value"] = f.Cf[t];
                    fixedIncome.Add(source);
                }
            // Each member position takes its share of the row's flow at every time
            // where both carry a flow.
            foreach (var (m, v, _) in f.Members)
            {
                // Shares are taken only where both the member and the row carry a flow, which also
                // keeps the division away from a zero row flow; for example a member flow of 30
                // against a row flow of 120 at time 5 gives the piece ("FI|row|5", 0.25).
                double[] cm = v;
                for (int t = 1; t <= 50; t++)
                    if (cm[t] != 0 && f.Cf[t] != 0)
                        m.Pieces.Add(("FI|" + f.Row + "|" + t, cm[t] / f.Cf[t]));
            }
        }
        _model.Objects["instrumentFixedIncome"] = fixedIncome;
        var liabilities = new List<SstRow>();
        // Liability flows are ordered by kind, then currency, so the row numbers drawn from
        // _nextRow follow a stable order from run to run.
        foreach (var ((kind, currency), cf) in _liabilityCf.OrderBy(x => x.Key.Business, StringComparer.Ordinal).ThenBy(x => x.Key.Currency))
        {
            for (int t = 1; t <= 50; t++)
                if (cf[t] != 0)
                {
                    var source = new SstRow { RowNumber = _nextRow++ };
                    source["type"] = kind;
                    source["currency"] = currency;
                    source["time"] = (double)t;
                    source["value"] = cf[t];
                    liabilities.Add(source);
                }
        }
        _model.Objects["instrumentLiability"] = liabilities;
        foreach (var ((kind, r), members) in _liabilityMembers)
        {
            // Each member's share is its value over the group sum; a group summing to exactly zero
            // adds no pieces, since the shares would be undefined.
            double sum = members.Sum(x => x.Weight);
            if (sum is 0) continue;
            foreach (var (m, v) in members)
                m.Pieces.Add(("LI|" + kind + "|" + r, v / sum));
        }
        _model.Objects["instrumentAssetForward"] = new List<SstRow>();
        _model.Objects["instrumentFX_Forward"] = _fxForwardRows.Select(x => x.Row).ToList();
        // Template delta rows that are not market currencies take their exposure from
        // the delta terms; each currency with a delta term gets its own row.
        var rows = new List<SstRow>();
        foreach (var source in _model.Table("instrumentDelta"))
        {
            var name = source.Text("name");
            // Template rows named after a market risk currency are dropped here; those currencies
            // get rows of their own below.
            if (_model.Table("marketRiskFactorsCurrency").Any(m => m.Text("currency") == name)) continue;
            var row = source.CloneRow();
            row["exposure"] = _delta.GetValueOrDefault(name);
            rows.Add(row);
        }
        int deltaRow = 100;
        // Currency rows are numbered from 100 in catalogue order, and only for currencies that
        // actually have a delta term.
        foreach (var currency in MimeNo.Models.SstItemCatalog.Currencies.Where(x => _delta.ContainsKey(x + _sst)))
        {
            rows.Add(new SstRow
            {
                RowNumber = deltaRow++,
                ["name"] = currency + _sst,
                ["unit"] = "%",
                ["exposure"] = _delta.GetValueOrDefault(currency + _sst)
            });
        }
        _model.Objects["instrumentDelta"] = rows;
        // Gamma terms, without the own-scenario effects.
        int gammaRow = 200;
        // Keys starting with "Own:" are left out; the rest are sorted ordinally and numbered from
        // 200.
        _model.Objects["instrumentGamma"] = _gamma
            .Where(x => !x.Key.StartsWith("Own:", StringComparison.Ordinal))
            .OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => new SstRow { RowNumber = gammaRow++, ["name"] = x.Key, ["gamma"] = 1.0 * x.Value })
            .ToList();
        _model.Objects["gammaTerms"] = _inputs.Settings.DerivativeGammaTerms;
        _model.Objects["participationValue"] = _participationValue + Mio(Item("ParticipationValue"));
        // Any delta term whose name matches no written row is reported, since its exposure never
        // reaches the model.
        foreach (var name in _delta.Keys.Where(x => rows.All(source => source.Text("name") != x)))
            Issue("Warning", "Delta terms", name, "Delta term " + name + " has no row in the template: it is left out.");
    }

    private void BuildScenarios()
    {
        // One row per distinct scenario label; the probabilities must add up to less than 100%.
        var scenarios = new List<SstRow>();
        int scenarioRow = 7;
        var seenScenarios = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in _inputs.Scenarios)
        {
            var label = SstItemCatalog.NormalizeScenarioLabel(input.Label);
            if (label.Length is 0)
                label = (input.Label ?? string.Empty).Trim();
            // Blank labels and repeats, compared case-insensitively, are skipped, so the first
            // occurrence of a label wins.
            if (label.Length is 0 || !seenScenarios.Add(label)) continue;
            var effect = Mio(input.Effect ?? 0);
            var known = SstItemCatalog.FinmaScenarios.FirstOrDefault(x => x.Label == label);
            // A label not found in the catalogue, or any label starting with "U2.", counts as an
            // own scenario.
            bool own = known.Label is null || label.StartsWith("U2.", StringComparison.OrdinalIgnoreCase);
            // A given finite probability is taken as it is; a catalogue scenario with an
            // effect falls back to its default probability; otherwise the probability is 0.
            double probability;
            if (input.Probability is { } given && double.IsFinite(given))
                probability = given;
            else if (!own && effect != 0)
            {
                probability = known.Probability;
                _scenarioDefaultProbability.Add(label);
            }
            else probability = 0;
            // This check runs on the given or defaulted probability before the own-scenario reset,
            // so an out-of-range input still stops the run.
            if (probability is < 0 or >= 1)
                throw new InvalidDataException(
                    "Scenario " + label + ": the probability must be at least 0% and below 100%.");
            if (own && effect > 0 && probability > 0)
            {
                Issue("Warning", "Scenarios", label, label +
                    ": an own scenario with a positive effect is not aggregated (Szenarien §4); its probability is set to 0.");
                probability = 0;
            }
            if (own && effect < 0 && input.Probability is null)
                Issue("Warning", "Scenarios", label, label +
                    ": an own scenario without a probability is not aggregated; enter its probability on the SST tab.");
            // S4.1 and S4.2 may carry a probability without an effect without any notice.
            if (probability > 0 && effect == 0 && label is not ("S4.1" or "S4.2"))
                Issue("Information", "Scenarios", label, label + ": a probability without an effect.");
            var name = !string.IsNullOrWhiteSpace(input.Name) ? input.Name.Trim()
                : SstItemCatalog.FinmaScenarios.FirstOrDefault(x => x.Label == label).Description ?? label;
            _scenarioInputs.Add((label, name, effect, probability));
            var source = new SstRow { RowNumber = scenarioRow++ };
            source["label"] = label;
            source["name"] = name;
            source["effect"] = effect;
            source["probability"] = probability;
            scenarios.Add(source);
        }
        double probabilitySum = _scenarioInputs.Sum(x => x.Probability);
        // The sum uses the probabilities after own scenarios with a positive effect were set to 0.
        if (probabilitySum >= 1)
            throw new InvalidDataException(
                $"The scenario probabilities add up to {probabilitySum:P1}: they must stay below 100% (Aggregation §5).");
        _model.Objects["scenarioSST"] = scenarios;
    }

    private void BuildExpectedFinancialResult()
    {
        // Exposures per asset type, then the delta row and the participation dividends;
        // the factor depends on whether the branch is life.
        var gamma = SstFactors.EfrGamma(_book, _branch is "Life");
        var rows = _model.Table("expectedFinancialResultTable");
        string[] types = ["Mortgage", "Corporate", "Equity", "Hedge fund", "Private equity", "Real estate"];
        // The first six template rows map by position to the asset types; row 6 is the delta row
        // and row 7 the participation dividends, so the template order must match this.
        for (int i = 0; i < rows.Count; i++)
        {
            if (i < types.Length)
                rows[i]["exposure"] = Math.Max(0, _efrExposure.GetValueOrDefault(types[i]));
            else if (i is 6)
            {
                rows[i]["return"] = Item("EfrDeltaReturn");
                rows[i]["exposure"] = _efrExposure.GetValueOrDefault("Delta");
            }
            else if (i is 7)
                rows[i]["exposure"] = Mio(Item("EfrParticipationDividends"));
        }
        _model.Objects["expectedFinancialResultFactor"] = gamma;
    }

    /// <summary>
    /// Writes the regulatory balance sheet: the assets total with the reinsurers'
    /// share, the liability lines, the capital items, the run-off difference and the
    /// expected insurance result.
    /// </summary>
    private void BuildBalanceSheet()
    {
        // The reinsurers' share comes from the Assets rows that hold it; only without
        // such rows do the ceded provisions count as assets.
        double ceded = _reinsuranceAssetRows > 0 ? 0 : _provisionsCeded;
        // Only an informational notice; the ceded provisions are already excluded from the assets
        // total above.
        if (_reinsuranceAssetRows > 0 && _provisionsCeded > 0)
            Issue("Information", "Balance sheet", string.Empty,
                "The reinsurers' share is taken from the Assets rows that hold it; the ceded cash flows valued on the FINMA curve are not added again.");
        double assets = _assetsTotal + ceded;
        S.ReinsuranceAsset = Rep(_reinsuranceAssetRows > 0 ? _reinsuranceAssetRows : _provisionsCeded);
        _model.Objects["assets_total"] = assets;
        // Provisions are written gross, net plus ceded, whichever source the reinsurers' share
        // comes from.
        _model.Objects["liability_provisions"] = _provisionsNet + _provisionsCeded;
        _model.Objects["liability_unit_linked"] = _unitLinked;
        _model.Objects["liability_non_technical_provisions"] = _otherLiabilityLines.GetValueOrDefault("Non-technical provisions");
        _model.Objects["liability_bonds"] = _otherLiabilityLines.GetValueOrDefault("Bonds");
        _model.Objects["liability_derivatives"] = _derivativeLiabilities;
        _model.Objects["liability_deposits_ceded_reinsurance"] = _otherLiabilityLines.GetValueOrDefault("Deposits");
        _model.Objects["liability_insurance_business"] = 0.0;
        _model.Objects["liability_other"] = _otherLiabilityLines.GetValueOrDefault("Other");
        _model.Objects["liability_accrued"] = _otherLiabilityLines.GetValueOrDefault("Accrued");
        _model.Objects["liability_subordinated"] = _otherLiabilityLines.GetValueOrDefault("Subordinated");
        // Deductions from the solvency base.
        double deductions = Item("OwnShares") + Item("IntangibleAssets") + Item("DeferredTaxRealEstate")
                          + Item("AnticipatedDividends") + Item("PlannedCapitalRepayments") + Item("OtherDeductions");
        // The deductions are written negated, as a reduction of the solvency base.
        _model.Objects["RBC_total_deductions"] = -Mio(deductions);
        _model.Objects["RBC_tier1_rac_core"] = Mio(Item("Tier1RacCore"));
        _model.Objects["RBC_tier1_rac_supplementary"] = 0.0;
        _model.Objects["RBC_total_supplementary_capital"] = Mio(Item("SupplementaryCapital"));
        // Run-off difference: for life, a fixed cost plus a share of the assets in CHF,
        // capped; plus the run-off adjustment item.
        double runOff = 0;
        if (_branch is "Life")
        {
            // The asset-based run-off cost is computed in CHF and converted back to the model
            // currency; for example with a fixed cost of 10, an asset share of 0.001 and assets of
            // 5,000 in CHF the uncapped cost is 15.
            double totalAssets = assets * ModelFx(_sst, "CHF");
            runOff = Math.Min(SstFactors.RunOffFixedCost(_book) + SstFactors.RunOffAssetShare(_book) * totalAssets,
                SstFactors.RunOffCap(_book)) * ModelFx("CHF", _sst);
        }
        _runOffDifference = runOff + Mio(Item("RunOffAdjustment"));
        _model.Objects["RTK_goingConcern"] = 0.0;
        // The run-off difference enters negated; non-life branches carry only the run-off
        // adjustment item.
        _model.Objects["RTK_runOff"] = -_runOffDifference;
        _model.Objects["value_RAK"] = Mio(Item("ValueRak"));
        _model.Objects["additionalEffectsOnTC"] = Mio(Item("AdditionalEffectsOnTc"));
        // Expected insurance result: the given item, otherwise the non-life plus the health result.
        _model.Objects["expectedInsuranceResult"] = _inputs.Item("ExpectedInsuranceResult") is { } eir ? Mio(eir) : _nonLifeExpectedResult + _healthExpectedResult;
        _model.Objects["MVM_NonLife"] = _mvmNonLife;
        _model.Objects["daughterValue"] = null;
        _model.Objects["daughterScaling"] = null;
        _model.Objects["daughterApplyLLPO"] = false;
        _model.Objects["riskAsParticipation"] = false;
    }
}
