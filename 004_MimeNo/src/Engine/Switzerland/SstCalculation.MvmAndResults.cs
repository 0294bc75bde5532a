/*
 * Turns the capital profiles and credit figures into rows of the model object store that the
 * market model reads for the MVM, and afterwards copies a finished run into the report. BuildMvm
 * writes the profile tables, the credit rows, the CoC settings and the non-hedgeable market risk
 * (NHMR) factor. Before it keeps a non-zero factor or the cash-flow switch, it asks
 * MvmProfileProblem whether the merged capital profile is usable, and clears both when it is not.
 * MapResults reads _result and the model, converts amounts with Rep, and fills the summary, module
 * rows, scenarios, yearly MVM profile and delta terms, raising Information issues where figures
 * diverge. It also uses the _nhmrFactor left by BuildMvm for the non-hedgeable MVM part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

internal sealed partial class SstCalculation
{
    // ---- MVM and CoC ----

    private void BuildMvm()
    {
        // Always emits exactly 50 rows, for times 0 to 49. Years beyond the supplied values are
        // padded with 0 and values past index 49 are dropped, so the table length never depends on
        // the input length.
        List<SstRow> Profile(string name, IReadOnlyList<double> values, int rowNumber)
        {
            var rows = new List<SstRow>();
            for (int time = 0; time < 50; time++)
            {
                var row = new SstRow { RowNumber = rowNumber };
                row["name"] = name; row["time"] = (double)time;
                row["value"] = time < values.Count ? values[time] : 0.0;
                rows.Add(row);
            }
            return rows;
        }
        _model.Objects["MVM_CashFlowsNonLife"] = Profile("Total", _nonLifeMvmProfile, 15);
        _model.Objects["MVM_CashFlowsHealth"] = Profile("Versicherungsrisiko EK (vor Szenario AS)", _healthMvmProfile, 27);
        // The reinsurance profile is written as 50 zero values.
        _model.Objects["MVM_CashFlowsReinsurance"] = Profile("Total", new double[50], 42);

        var creditRows = new List<SstRow>();
        // Only the first row carries a figure, the non-life credit risk; the three scenario rows
        // are written with 0.
        foreach (var (name, value, rowNumber) in new[] { ("Kreditrisiko", _nonLifeCreditRisk, 11), ("Szenario 1", 0.0, 12), ("Szenario 2", 0.0, 13), ("Szenario 3", 0.0, 14) })
        { var row = new SstRow { RowNumber = rowNumber }; row["name"] = name; row["value"] = value; creditRows.Add(row); }
        _model.Objects["MVM_creditRiskNonlife"] = creditRows;

        var reinRows = new List<SstRow>();
        // All four reinsurance credit rows are written with 0.
        foreach (var (name, rowNumber) in new[] { ("Retro credit risk", 38), ("Szenario 1", 39), ("Szenario 2", 40), ("Szenario 3", 41) })
        { var row = new SstRow { RowNumber = rowNumber }; row["name"] = name; row["value"] = 0.0; reinRows.Add(row); }
        _model.Objects["MVM_creditRiskReinsurance"] = reinRows;

        // CoC — SST 2026: the automatic figure (ES life + ES non-life + ES health + ES expected
        // insurance result + credit risk + NHMR). Only a supplied CoC keeps the manual one.
        _model.Objects["value_CoC"] = _inputs.Item("ValueCoC") is { } coc ? Mio(coc) : null;
        // The source text follows the same test as value_CoC. No ValueCoC gives the automatic
        // description and a null value_CoC; any entered value gives the tab reference and the
        // value passed through Mio.
        S.CostOfCapitalSource = _inputs.Item("ValueCoC") is null
            ? "Automatic: CoC × e^(−r₁) × (ES life + ES non-life + ES health + ES expected insurance result + credit risk + NHMR) (Aggregation §6.4)"
            : "SST tab, ValueCoC (FINMA requires the automatic calculation from SST 2026)";
        if (_inputs.Item("ValueCoC") is not null)
        { Issue("Information", "MVM", "ValueCoC", "ValueCoC is entered: FINMA requires the automatic current-year cost of capital from SST 2026 (leave it blank)."); }
        _model.Objects["computeMVMCashflows"] = _inputs.Settings.ComputeMvmCashflows;
        // computeCoC is written as false here whatever the inputs.
        _model.Objects["computeCoC"] = false;

        // Negative best estimates are clamped to 0, so they can neither lower the weighting nor
        // make the denominator negative.
        double life = Math.Max(0, _beTilde.GetValueOrDefault("Life")), health = Math.Max(0, _beTilde.GetValueOrDefault("Health")), nonLife = Math.Max(0, _beTilde.GetValueOrDefault("NonLife"));
        double rdLongTail = _nonLifeLongTail ? 1.0 : 0.0;
        double insuranceBel = life + nonLife + health;
        // The base NHMR factor is scaled by the share of the best estimate that counts: life and
        // health always, non-life only for long-tail business. Example: life 100, health 0 and
        // non-life 100 without long tail give base × 100/200, half the base; with long tail the
        // result is the full base. With no positive best estimate the factor is 0.
        _nhmrFactor = insuranceBel > 0 ? SstFactors.NhmrBase(_book) * (life + health + rdLongTail * nonLife) / insuranceBel : 0;
        // The profiles are checked only when they would be used, either by a positive factor or by
        // the MVM cash flows.
        if (_nhmrFactor > 0 || _inputs.Settings.ComputeMvmCashflows)
        {
            // The capital profiles are the input of the non-hedgeable market risk part of the
            // MVM: blank risk tables, or an insurance model with no regulatory capital, would
            // break the computation.
            string problem = MvmProfileProblem();
            if (problem.Length > 0)
            {
                Issue("Warning", "MVM", string.Empty,
                    $"{problem}: the non-hedgeable market risk part of the MVM is set to 0 (NHMR factor {_nhmrFactor:P2} not applied)" + (_inputs.Settings.ComputeMvmCashflows ? " and the MVM cash flows are not added to the market model." : "."));
                // Both the factor and the cash-flow switch are cleared, so neither part of the MVM
                // rests on the rejected profile.
                _nhmrFactor = 0;
                _model.Objects["computeMVMCashflows"] = false;
            }
        }
        // Written to the model and the summary only after the check, so both see the final factor.
        _model.Objects["param_nhmrFactor"] = _nhmrFactor;
        S.NhmrFactor = _nhmrFactor;
    }

    /// <summary>
    /// Checks the capital profiles that feed the MVM: the life regulatory capital (taken one
    /// year later), the non-life and the health profiles. An empty message means the profile
    /// of the branch is not empty, the first merged year is not zero and later merged years follow.
    /// </summary>
    private string MvmProfileProblem()
    {
        // The same life cash flows the aggregation uses.
        SstLifeMvm life;
        // Only InvalidDataException is turned into a message; any other exception from building
        // the life flows propagates to the caller.
        try { life = SstMvm.Life(_model.CloneInput()); }
        catch (InvalidDataException e) { return "The life MVM cash flows are not consistent (" + e.Message + ")"; }
        // tc holds the life regulatory capital shifted one year later, at indexes 0 to 50. The
        // first pair, in the order RegulatoryCapital enumerates, is written at its own time capped
        // at 50. Each of the first 49 pairs is then written one year on, and times past 50 are
        // skipped. Example: pairs (1, 80), (2, 60), (3, 40) give tc[1] = 80, tc[2] = 80, tc[3] =
        // 60 and tc[4] = 40.
        var tc = new double[51];
        var tcPairs = life.RegulatoryCapital.ToArray();
        if (tcPairs.Length > 0)
        {
            tc[Math.Min(50, tcPairs[0].Key)] = tcPairs[0].Value;
            foreach (var pair in tcPairs.Take(49))
                if (pair.Key + 1 <= 50) tc[pair.Key + 1] = pair.Value;
        }
        // The emptiness test looks only at the branch being computed. Life uses its unshifted
        // capital, and any branch name other than Life and Health falls to the non-life profile.
        if (_branch switch
        {
            "Life" => life.RegulatoryCapital.Values.Sum() == 0,
            "Health" => _healthMvmProfile.Sum() == 0,
            _ => _nonLifeMvmProfile.Sum() == 0,
        }) return "The MVM capital profile of the " + _branch.ToLowerInvariant() + " branch is empty";
        // Year 0 stays 0 and years 1 to 49 index both profiles directly, so they must hold at
        // least 50 entries.
        var mvm = new double[50];
        for (int t = 1; t < 50; t++) mvm[t] = _nonLifeMvmProfile[t] + _healthMvmProfile[t] + tc[t];
        // Two rejections follow: a zero first year, and a profile with nothing from year 2 on.
        // Example: a merged year 1 of 50 with all later years 0 fails the second test.
        if (mvm[1] == 0) return "The first year of the merged MVM capital profile is zero";
        if (mvm.Skip(2).Sum() == 0) return "The merged MVM capital profile has no years after the first";
        // The empty string is the success value that the caller tests by Length.
        return string.Empty;
    }

    // ---- result mapping ----

    /// <summary>Copies the run into the summary, the factor rows, the scenarios, the MVM profile and the delta terms.</summary>
    private void MapResults()
    {
        var r = _result;
        S.TargetCapital = K("targetCapital"); S.Rtk = K("RTK");
        // The ratio is reported only when the run produced a finite value and the target capital
        // is positive; otherwise it is null and Zone receives null.
        S.SstRatio = r.Values.TryGetValue("SSTRatio", out double ratio) && double.IsFinite(ratio) && V("targetCapital") > 0 ? ratio : null;
        S.Zone = SstEngine.Zone(S.SstRatio);
        S.MarketRisk = K("market.all"); S.ParticipationRisk = K("market.participation"); S.MarketDiversification = K("market.diversification");
        // One difference per row of the result table, total market minus the participation result,
        // so the instruments' figure excludes participations. Its expected shortfall is taken over
        // all rows with 0.01 as the level argument.
        var marketDiffs = new double[r.Table.Count];
        for (int k = 0; k < marketDiffs.Length; k++) marketDiffs[k] = r.Table["market.all", k] - r.Table["market.participation", k];
        S.MarketInstrumentsRisk = Rep(SstNumerics.ExpectedShortfall(marketDiffs, r.Table.Count, 0.01));
        // Gamma terms count as included only when the setting is on and the instrumentGamma table
        // has rows.
        S.GammaTermsIncluded = _inputs.Settings.DerivativeGammaTerms && _model.Table("instrumentGamma").Count > 0;
        if (r.Values.TryGetValue("diagnostic.marketInstrumentsDeltaOnly", out double deltaOnly) &&
            r.Values.TryGetValue("diagnostic.marketInstrumentsWithGamma", out double withGamma))
        {
            S.MarketInstrumentsDeltaOnly = Rep(deltaOnly);
            S.MarketInstrumentsWithGamma = Rep(withGamma);
            var gammaEffect = withGamma - deltaOnly;
            // The hint is raised only when gamma is not included and the gamma effect exceeds 1%
            // of the delta-only figure. Example: delta-only 1,000 and with-gamma 1,015 give an
            // effect of 15, above 10, reported as +1.5%.
            if (!S.GammaTermsIncluded && Math.Abs(gammaEffect) > 0.01 * Math.Abs(deltaOnly))
                Issue("Information", "Delta terms", string.Empty,
                    $"The delta terms are linear: with the derivatives' gamma terms the market risk of the instruments would be {S.MarketInstrumentsWithGamma:N0} instead of {S.MarketInstrumentsDeltaOnly:N0} ({gammaEffect / Math.Abs(deltaOnly):+0.0%;-0.0%}). Set DerivativeGammaTerms to TRUE on the SST tab to include them.");
        }
        S.CreditRisk = K("credit.all");
        S.CreditOneFactor = K("credit.Merton.all"); S.CreditDefault = K("credit.Merton.default"); S.CreditMigration = K("credit.Merton.migration");
        S.CreditBasel = K("credit.Basel.all"); S.CreditBaselRest = K("credit.Basel.Rest"); S.MortgageCapital = K("credit.Basel.Hypothek");
        S.LifeRisk = K("life.all"); S.NonLifeRisk = K("nonlife.all"); S.HealthRisk = K("health.all");
        S.InsuranceRisk = K("insurance.all"); S.MarketInsuranceCredit = K("insurance_market_credit.all"); S.Diversification = K("diversificationMarketInsuranceCredit");
        S.ScenarioImpact = K("scenarioImpact");
        S.ExpectedFinancialResult = K("expectedFinancialResult"); S.ExpectedInsuranceResult = K("expectedInsuranceResult");
        S.AdditionalEffects = K("additionalEffectOnTC"); S.RunOffDifference = Rep(_runOffDifference); S.ValueRak = K("effectRAK");
        // The sign is flipped, so a negative effectCoC is reported as a positive current-year cost
        // of capital.
        S.CostOfCapitalCurrentYear = -K("effectCoC");
        S.Mvm = K("MVM"); S.MvmLife = Rep(r.LifeMvm.Value); S.MvmNonLife = Rep(_mvmNonLife); S.MvmHealth = Rep(_mvmHealth);
        // The non-hedgeable MVM part is the final NHMR factor times the market risk the run set
        // aside for it, so a factor reset to 0 in BuildMvm gives 0 here.
        S.MarketRiskNonHedgeable = Rep(r.MarketRiskForNhmr); S.MvmNonHedgeableMarket = Rep(_nhmrFactor * r.MarketRiskForNhmr);
        S.AssetsTotal = Rep(_model.Num("assets_total")); S.InsuranceProvisions = Rep(_model.Num("liability_provisions"));
        // Unit-linked business is left out of the shared best estimate, which is summed as stored,
        // without Rep. The comparison below tolerates 0.5% of that sum but at least 0.005: a sum
        // of 1,000,000 allows a gap of 5,000.
        S.SharedInsuranceProvisions = _liabilities.Where(x => x.Business != "Life — unit-linked").Sum(x => x.SharedBel);
        S.UnitLinkedProvisions = Rep(_unitLinked); S.NonTechnicalProvisions = Rep(_model.Num("liability_non_technical_provisions"));
        S.Bonds = Rep(_model.Num("liability_bonds")); S.DerivativeLiabilities = Rep(_model.Num("liability_derivatives")); S.DepositsRetained = Rep(_model.Num("liability_deposits_ceded_reinsurance"));
        S.OtherLiabilities = Rep(_model.Num("liability_other")); S.AccruedLiabilities = Rep(_model.Num("liability_accrued")); S.SubordinatedDebt = Rep(_model.Num("liability_subordinated"));
        S.LiabilitiesBeforeMvm = K("liability_total_noMVM"); S.LiabilitiesTotal = K("liability_total");
        S.RtkMarketConsistent = K("RTK_market_consistent"); S.Deductions = K("RTK_deductions"); S.NetAssets = K("RTK_net_assets");
        S.Tier1RacCore = K("RTK_RAC_core"); S.CoreCapital = K("RTK_core"); S.SupplementaryCapital = K("RTK_RAC_sup");
        // The insurance provisions in the SST balance sheet are gross of the reinsurers' share
        // and revalued on the FINMA curves, so a difference from the shared best estimate is
        // reported rather than left silent.
        if (Math.Abs(S.InsuranceProvisions - S.SharedInsuranceProvisions) > 0.005 * Math.Max(1, Math.Abs(S.SharedInsuranceProvisions)))
            Issue("Information", "Balance sheet", string.Empty,
                $"The insurance provisions on the FINMA curves ({S.InsuranceProvisions:N0}, gross of the reinsurers' share) differ from the shared best estimate ({S.SharedInsuranceProvisions:N0}): the SST balance sheet revalues the cash flows (SST-Bilanz §2).");

        // order numbers the module rows through the Factor local function, which increments it on
        // each call, so rows appear in call order.
        int order = 0;
        // The per-currency rate rows are shown for reporting only.
        foreach (var (factor, label) in new[] { ("market.equity", "Equity"), ("market.hedge fund", "Hedge funds"), ("market.private equity", "Private equity"), ("market.real estate", "Real estate"), ("market.currency", "Currency"), ("market.interest rate", "Interest rates"), ("market.CHF rate", "CHF rates"), ("market.EUR rate", "EUR rates"), ("market.USD rate", "USD rates"), ("market.GBP rate", "GBP rates"), ("market.JPY rate", "JPY rates"), ("market.spread", "Spreads"), ("market.other", "Other (volatilities, swap spread)"), ("market.participation", "Immaterial participations"), ("market.diversification", "Diversification"), ("market.all", "Market risk") })
            Factor("Market", label, factor, factor is "market.CHF rate" or "market.EUR rate" or "market.USD rate" or "market.GBP rate" or "market.JPY rate" ? "Per currency (reporting only)" : string.Empty);
        Factor("Credit", "One-factor — default", "credit.Merton.default"); Factor("Credit", "One-factor — migration", "credit.Merton.migration");
        Factor("Credit", "One-factor model", "credit.Merton.all"); Factor("Credit", "Basel — remainder", "credit.Basel.Rest");
        Factor("Credit", "Basel — mortgages", "credit.Basel.Hypothek"); Factor("Credit", "Basel", "credit.Basel.all"); Factor("Credit", "Credit risk", "credit.all");
        // One row per life factor name, keyed "life." plus the name, followed by the life total.
        foreach (string factor in LifeFactorNames) Factor("Life", factor, "life." + factor);
        Factor("Life", "Life risk", "life.all");
        Factor("Non-life", "Before the non-life scenarios", "nonlife.all_beforeScenario");
        // The non-life total row carries the non-life mode as its note.
        Factor("Non-life", "Non-life risk", "nonlife.all", S.NonLifeMode);
        Factor("Health", "Individual health (EK)", "health.Individual health");
        Factor("Health", "Collective daily allowance (KTG)", "health.Collective compensation");
        Factor("Health", "Before the health scenarios", "health.all_beforeScenario");
        Factor("Health", "Health risk", "health.all");
        Factor("Aggregation", "Insurance risk", "insurance.all");
        Factor("Aggregation", "Market, insurance and credit", "insurance_market_credit.all");
        Factor("Aggregation", "With the scenarios", "insurance_market_credit_scenario.all");
        Factor("Aggregation", "Target capital (ΔRTK)", "deltaRBC");
        // The standalone expected shortfalls of the life factors are read with the same "life."
        // keys as the rows above.
        foreach (var factor in _out.LifeFactors) factor.StandaloneEs = K("life." + factor.Factor);

        // Scenarios: the entered insurance effects and the aggregated market-model effects.
        order = 0;
        // ToDictionary throws if the catalog holds two scenarios with the same label. The map
        // names the scenarios the model valued without a matching input; those are appended after
        // the entered ones, keep their label when the catalog lacks it, and are not aggregated.
        var scenarioNames = SstItemCatalog.MacroScenarios.ToDictionary(x => x.Label, x => x.Description, StringComparer.Ordinal);
        foreach (var (effect, name, amount, probability) in _scenarioInputs)
        {
            // A label the market model did not value contributes 0, so the effect is then the
            // entered amount alone.
            double market = r.MacroScenarios.GetValueOrDefault(effect);
            // A scenario is marked aggregated only for a positive probability. The note joins only
            // the non-empty parts with "; ", so it is empty when neither applies.
            _out.Scenarios.Add(new SstScenarioResult
            {
                Order = ++order, Label = effect, Name = name,
                EnteredEffect = Rep(amount), MarketEffect = Rep(market), Effect = Rep(amount + market),
                Probability = probability, Aggregated = probability > 0,
                Note = string.Join("; ",
                    new[]
                    {
                        market != 0 ? "Insurance part entered plus the market part valued by the market model (Szenarien §5)" : string.Empty,
                        _scenarioDefaultProbability.Contains(effect) ? "Probability blank on the SST tab: FINMA's standard probability (Szenarien Table 2)" : string.Empty,
                    }.Where(x => x.Length > 0)),
            });
        }
        // Model-only scenarios (valued but not part of the standard aggregation).
        foreach (var (effect, amount) in r.MacroScenarios.Where(pair => !_scenarioInputs.Any(x => x.Effect == pair.Key)))
            _out.Scenarios.Add(new SstScenarioResult
            {
                Order = ++order, Label = effect, Name = scenarioNames.GetValueOrDefault(effect, effect), MarketEffect = Rep(amount), Effect = Rep(amount),
                Note = "Macroeconomic scenario valued by the market model; not aggregated by standard-model users (Szenarien §5)",
            });

        // MVM profile: the life regulatory capital of the market model, taken one year later
        // in the total, plus the non-life and health capital.
        var tcAtTime = r.LifeMvm.RegulatoryCapital;
        // The run-off flows may be null; each year then reports a run-off of 0.
        var flowAtTime = r.MvmFlows;
        // Covers years 1 to 49 only. LifeCapital is the life capital of the same year, while Total
        // shifts it one year later, except in year 1, which uses its own year: the same rule as tc
        // in MvmProfileProblem. Example: life capital 80 in year 1 and 60 in year 2 put 80 in the
        // totals of years 1 and 2 and 60 in year 3.
        for (int time = 1; time < 50; time++)
        {
            double lifeTc = tcAtTime.TryGetValue(time, out double t) ? t : 0.0;
            double tc = _nonLifeMvmProfile[time] + _healthMvmProfile[time] + (time == 1 ? (tcAtTime.TryGetValue(1, out double t1) ? t1 : 0.0) : (tcAtTime.TryGetValue(time - 1, out double prev) ? prev : 0.0));
            _out.MvmProfile.Add(new SstMvmYearResult { Year = time, LifeCapital = Rep(lifeTc), NonLifeCapital = Rep(_nonLifeMvmProfile[time]), HealthCapital = Rep(_healthMvmProfile[time]), Total = Rep(tc), RunOff = flowAtTime?.FirstOrDefault(x => x.Time == time)?.Delta ?? 0, DiscountFactor = ModelDf(_sst, Math.Min(50, time + 1)) });
        }

        // Delta terms number from 1 again, one row per instrumentDelta row in table order.
        order = 0;
        foreach (var delta in _model.Table("instrumentDelta"))
        {
            string name = delta.Text("name"); double exposure = delta.Num("exposure", double.NaN); string unit = delta.Text("unit");
            // A missing exposure becomes NaN. The per-unit exposure scales by 1E-4 for basis
            // points and by 0.01 for any other unit, so 2,000,000 in bp gives 200. Positions
            // counts the positions whose delta map holds the factor name.
            _out.DeltaTerms.Add(new SstDeltaTermResult { Order = ++order, Factor = name, Unit = unit, Exposure = Rep(exposure), ExposurePerUnit = Rep(exposure) * (unit == "bp" ? 1E-4 : 0.01), Positions = _positions.Count(p => p.Delta.ContainsKey(name)) });
        }

        // A result of the run in the reporting currency.
        double K(string key) => Rep(V(key));

        // One module row: the expected shortfall of a result column, in the order of the calls.
        void Factor(string module, string component, string key, string note = "") =>
            _out.Modules.Add(new SstModuleResult { Order = ++order, Module = module, Component = component, Key = key, ExpectedShortfall = K(key), Note = note });
    }
}
