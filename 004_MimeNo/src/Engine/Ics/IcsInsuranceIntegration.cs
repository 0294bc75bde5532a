using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// Applies paired Market bases and the L2-175 mortgage-insurance transfer to the Table 16 chassis,
/// and the L2-139 management-action cap to the diversified result. Paired individual sub-risk
/// outputs are never supplemented by hidden totals.
/// </summary>
public static class IcsInsuranceIntegration {
    /// <summary>
    /// The order is fixed and must match the baseValues array, the native writes below and the
    /// index 4 RealEstate slot used for the mortgage transfer.
    /// </summary>
    public static readonly string[] MarketSubRisks = ["InterestRate", "NdsrUp", "NdsrDown", "Equity", "RealEstate", "Currency", "Concentration"];

    public static IcsInsuranceDetailResult Market(RunModel run, IcsMarketRiskCalculation native, IcsInsuranceDetailResult nonLife) {
        var detail = IcsInsuranceSupport.Start(run, "Market", "Market risk");
        double[] baseValues = [native.InterestRateRisk, native.NdsrUpRisk, native.NdsrDownRisk, native.EquityRisk,
            native.RealEstateRisk, native.CurrencyRisk, native.ConcentrationRisk];
        // L2-238: Action Impacts 1 and 2 use the same before-action components. All three
        // scenarios start from the native before-action chassis result.
        double[][] values = [baseValues.ToArray(), baseValues.ToArray(), baseValues.ToArray()];
        if (detail.Detailed) {
            IcsInsuranceSupport.SuppliedTotalsIgnored(run, detail);
            for (var i = 0; i < MarketSubRisks.Length; i++) {
                var key = MarketSubRisks[i];
                try {
                    // Duplicate or missing rows for a key are both rejected. The catch then
                    // records the problem and leaves that sub-risk at its native value in all
                    // three scenarios.
                    var row = run.IcsMarketBases.Where(x => x.SubRisk == key).ToArray();
                    if (row.Length != 1) {
                        throw new ArgumentException("Exactly one paired input/attestation per market sub-risk direction is required.");
                    }

                    var item = row[0];
                    IcsInsuranceSupport.Evidence(item.IsComplete, item.Source);
                    if (item.Method == "ScenarioValues") {
                        values[0][i] = IcsInsuranceSupport.Amount(item.WithoutActions, "WithoutActions");
                        values[1][i] = IcsInsuranceSupport.Amount(item.AfterNonFdbActions, "AfterNonFdbActions");
                        values[2][i] = IcsInsuranceSupport.Amount(item.WithAllActions, "WithAllActions");
                        // Concentration must have the same amount in all three scenarios, because
                        // it enters aggregation before any action reduction.
                        if (key == "Concentration" && (!IcsInsuranceSupport.Close(values[0][i], values[1][i])
                            || !IcsInsuranceSupport.Close(values[0][i], values[2][i]))) {
                            throw new ArgumentException("L2-238 K inputs are before diversification/actions; concentration may not receive a post-action K reduction.");
                        }
                    } else if (item.Method == "NativeNoActions") {
                        if (item.WithoutActions.HasValue || item.AfterNonFdbActions.HasValue || item.WithAllActions.HasValue) {
                            throw new ArgumentException("NativeNoActions cannot also contain scenario replacements; clear the three amount cells.");
                        }
                        // A no-action paired input asserts that this sub-risk amount is invariant to the
                        // L2-238 non-FDB/common management actions. That attestation cannot cure a
                        // structurally incomplete native sub-risk calculation or a scoped zero component;
                        // only explicit ScenarioValues (or a supplied total, which has separate policy)
                        // may close those gaps.
                        if (native.ComponentStatus(key) != IcsCalculationStatus.Complete) {
                            IcsInsuranceSupport.Problem(detail, key,
                                "This calculated market component has incomplete coverage; an unrelated component does not determine its status. A no-action assertion does not cure pricing or liability-scope gaps. See Native market coverage.",
                                IcsIssuePurpose.CoverageDetail, "MARKET_NATIVE_COMPONENT_COVERAGE:" + key,
                                "The calculated market component has incomplete model coverage.");
                        }

                        if (key == "Equity" && IcsGovernedInputs.SubModule(run, "Market", "Equity") is not null) {
                            IcsInsuranceSupport.Problem(detail, key,
                                "A supplied Market/Equity total replaces the calculated equity risk but has no paired basis. Supply explicit paired ScenarioValues rather than infer a before-action amount.",
                                IcsIssuePurpose.ActionRequired, "", "");
                        }
                    } else {
                        throw new ArgumentException("Market method must be NativeNoActions or ScenarioValues.");
                    }
                    detail.Audit.Add(new IcsInsuranceAuditRow {
                        Area = "Market bases", Component = key, Method = item.Method, BaseValue = baseValues[i],
                        WithoutActions = values[0][i], AfterNonFdbActions = values[1][i], WithAllActions = values[2][i],
                        Status = item.Method == "NativeNoActions" ? native.ComponentStatus(key) : IcsCalculationStatus.Complete, Source = item.Source,
                        Note = "Full sub-risk results before Table 16; policyholder response and action costs are included in ScenarioValues. These are externally revalued results, not an automatic behavioural assumption. L2-175 insurance transfer is added separately below."
                    });
                } catch (ArgumentException exception) {
                    values[0][i] = values[1][i] = values[2][i] = baseValues[i];
                    IcsInsuranceSupport.Problem(detail, key, exception.Message, IcsIssuePurpose.ActionRequired, "", "");
                }
            }

            // The comparison is ordinal, so keys differing only in case are reported as unknown.
            // Such keys are also never matched by the per-key lookup.
            if (run.IcsMarketBases.Any(x => !MarketSubRisks.Contains(x.SubRisk, StringComparer.Ordinal))) {
                IcsInsuranceSupport.Problem(detail, "Inputs", "Unknown market sub-risk key.", IcsIssuePurpose.ActionRequired, "", "");
            }
        } else {
            // In native mode, completeness follows only the native module status. The non-life
            // transfer check below can still add an issue.
            detail.Complete = native.Module.Status == IcsCalculationStatus.Complete;
        }

        for (var i = 0; i < values.Length; i++) {
            // The transfer is added to index 4, the RealEstate slot, in each of the three
            // scenarios before aggregation. Moving this after the NDSR zeroing or the aggregation
            // would leave it out of the Table 16 result.
            values[i][4] += nonLife.Detailed ? nonLife.MortgageTransfer : 0; // L2-175 transfer added to the RealEstate basis of each scenario
        }

        if (nonLife.Detailed && !nonLife.Complete) {
            IcsInsuranceSupport.Problem(detail, "Mortgage transfer", "Detailed Non-life inputs are incomplete, so the mortgage-insurance transfer cannot be attested complete.",
                IcsIssuePurpose.ActionRequired, "", "");
        }

        var basis = IcsBasis.Of(run);

        // Without NDSR in the basis, both the up and down slots are zeroed in every scenario,
        // after the transfer and before aggregation.
        if (!basis.IncludeNdsr) {
            for (var i = 0; i < values.Length; i++) values[i][1] = values[i][2] = 0;
        }

        detail.WithoutActions = MarketAggregate(basis, values[0]);
        detail.AfterNonFdbActions = MarketAggregate(basis, values[1]);
        detail.WithAllActions = MarketAggregate(basis, values[2]);
        detail.Gross = detail.WithoutActions;
        // Map the post-action direction chosen by Table 16 back into the single-corridor module
        // chassis (which already applied the preselection NDSR add-back). Per-line status/ref
        // identity and diversification then see the detailed common-action result.
        native.InterestRateRisk = values[2][0];
        native.NdsrUpRisk = values[2][1];
        native.NdsrDownRisk = values[2][2];
        native.EquityRisk = values[2][3];
        native.RealEstateRisk = values[2][4];
        native.CurrencyRisk = values[2][5];
        native.ConcentrationRisk = values[2][6];
        for (var i = 0; i < MarketSubRisks.Length; i++) {
            detail.Module.Components.Add(new IcsChargeComponentResult {Key = MarketSubRisks[i], Label = MarketSubRisks[i],
                Amount = values[2][i], Source = "L2-203 / Table 16"});
        }

        if (nonLife.Detailed && nonLife.MortgageTransfer != 0) {
            detail.Audit.Add(new IcsInsuranceAuditRow {
                Area = "Insurance transfers", Component = "Mortgage insurance", WithAllActions = nonLife.MortgageTransfer,
                Destination = "Market / RealEstate", Method = "L2-175 linear addition; excluded from ordinary Non-life",
                Status = nonLife.Module.Status, Source = "L2-174/175", Note = "Not a held mortgage-loan asset. Added exactly once to each RealEstate basis before Table 16."
            });
        }

        if (detail.Detailed) {
            IcsInsuranceSupport.Finish(detail, "Paired market sub-risk results / separate Table 16 NDSR alternatives / L2-175 mortgage-insurance transfer");
        } else {
            // Native no-basis mode keeps the NDSR preselection chassis. Export native status and
            // sub-risk components, but do not turn the corridor max into supported HI1/HI2 credit.
            // A native RealEstate change (e.g. the L2-175 mortgage transfer) must be loaded before
            // the single-corridor NDSR add-back, otherwise the side selection is not derived from
            // the final RealEstate basis.
            native.Module.Amount = detail.WithAllActions;
            if (!detail.Complete) {
                native.Module.Status = IcsCalculationStatus.Partial;
            }

            // Only an existing RealEstate component is updated, so the transfer-inclusive amount
            // appears there. If no such component exists, nothing is added.
            var realEstate = native.Module.Components.FirstOrDefault(x => x.Key == "RealEstate");
            if (realEstate is not null) {
                realEstate.Amount = native.RealEstateRisk;
            }

            // A supplied module is documentary and replaces the *total* module. Natively
            // calculated mortgage insurance (the L2-175 Market RealEstate transfer) is part of
            // that total, so it must not be added a second time. The native sub-risk diagnostics
            // are retained for comparison only.
            detail.Module = IcsGovernedInputs.ApplyTotalOverride(native.Module, IcsGovernedInputs.Total(run, "Market"));
            // Once the total override is applied, all three scenarios collapse to one amount. The
            // Market scenario differences then vanish, and ManagementActionAddBack treats Market
            // as action-free.
            detail.AfterNonFdbActions = detail.WithAllActions = detail.WithoutActions = detail.Module.Amount;
            // This note is added only when a supplied total actually replaced a calculated amount
            // that carried a nonzero transfer.
            if (nonLife.MortgageTransfer != 0 && IcsGovernedInputs.Total(run, "Market") is not null) {
                detail.Issues.Add(new IcsCoverageIssue
                {
                    Severity = "Warning", Area = "Market", Purpose = IcsIssuePurpose.ModelNote, Code = "MARKET_SUPPLIED_TOTAL",
                    ShortMessage = "The supplied market total includes mortgage insurance; the transfer is not added again.",
                    Message = "The supplied Market/Total replaces the calculated amount, including mortgage insurance. The supplied total must already include the transfer; it is not added a second time."
                });
            }
        }

        return detail;
    }

    private static double MarketAggregate(IcsBasis basis, double[] v) => basis.Market(v[0], v[1], v[2], v[3], v[4], v[5], v[6]);

    /// <summary>
    /// L2-139 FDB cap/add-back: aggregates Life, Non-life, catastrophe, Market and credit before and
    /// after the management-action scenarios and caps the FDB benefit at the initial FDB liabilities.
    /// Returns the bridge including the add-back.
    ///
    /// <paramref name="lifeMultiplier"/> scales the Life amounts and <paramref name="marketMultiplier"/>
    /// scales the Market amounts; the other module amounts are used as supplied.
    /// </summary>
    public static ManagementActionBridge ManagementActionAddBack(RunModel run, IcsInsuranceDetailResult life, IcsInsuranceDetailResult market,
        double nonLife, double catastrophe, double credit, double lifeMultiplier = 1, double marketMultiplier = 1) {
        var lifeBefore = life.Detailed ? life.WithoutActions : life.Module.Amount;
        var lifeAfterNdf = life.Detailed ? life.AfterNonFdbActions : life.Module.Amount;
        var lifeAllActions = life.Detailed ? life.WithAllActions : life.Module.Amount;
        var marketBefore = market.WithoutActions;
        var marketAfterNdf = market.AfterNonFdbActions;
        var marketAllActions = market.WithAllActions;
        // A change above 0.01 between any adjacent pair of Life or Market scenarios counts as
        // actions used. Without one, no settings are read, the cap stays 0, the add-back stays 0
        // and usable stays true.
        var actionsUsed = Math.Abs(lifeBefore - lifeAfterNdf) > 0.01 || Math.Abs(lifeAfterNdf - lifeAllActions) > 0.01
            || Math.Abs(marketBefore - marketAfterNdf) > 0.01 || Math.Abs(marketAfterNdf - marketAllActions) > 0.01;
        var basis = IcsBasis.Of(run);

        // Same Table 34 aggregation applied before and after each non-FDB management-action scenario.
        var before = basis.TopLevel(lifeBefore * lifeMultiplier, nonLife, catastrophe, marketBefore * marketMultiplier, credit);
        var afterNonFdb = basis.TopLevel(lifeAfterNdf * lifeMultiplier, nonLife, catastrophe, marketAfterNdf * marketMultiplier, credit);
        var withAll = basis.TopLevel(lifeAllActions * lifeMultiplier, nonLife, catastrophe, marketAllActions * marketMultiplier, credit);
        // The FDB benefit is floored at zero, so a scenario in which the FDB actions raise the
        // charge never produces a negative benefit.
        var uncapped = Math.Max(0, afterNonFdb - withAll);
        // Default is deliberately conservative: absent one active, sourced, scope-attested
        // InitialFdbLiabilities register, action impacts are tracked but no discretionary future
        // management-action benefit is retained. A governed zero/no-incurred-renewal attestation
        // remains representable rather than being confused with unsupported credit.
        var addBack = 0d;
        var cap = 0d;
        var usable = true;
        if (actionsUsed) {
            var settings = run.IcsInsuranceSettings
                .Where(x => IcsModuleKeys.Is(x.Module, "ManagementActions")).ToArray();
            // Every condition must hold at once: detailed and complete Life and Market results,
            // exactly one ManagementActions setting that is scope-complete, dated and sourced, and
            // a finite, non-negative InitialFdbLiabilities. A duplicate setting fails the check
            // just as a missing one does.
            usable = life.Detailed && market.Detailed && life.Complete && market.Complete
                && settings.Length == 1 && settings[0].ScopeComplete
                && IcsInsuranceSupport.Dated(settings[0], run) && !string.IsNullOrWhiteSpace(settings[0].Source)
                && settings[0].InitialFdbLiabilities is { } fdb && double.IsFinite(fdb) && fdb >= 0;
            if (usable) {
                cap = settings[0].InitialFdbLiabilities!.Value;
                // Only the part of the diversified FDB benefit above the initial FDB liabilities
                // is added back. For example, with uncapped 120 and cap 100 the add-back is 20;
                // with uncapped 80 it is 0.
                addBack = Math.Max(0, uncapped - cap);
            } else {
                // No register is a material disclosed limitation. Add back the whole action benefit.
                addBack = Math.Max(0, before - withAll);
            }
        }

        return new ManagementActionBridge(before, afterNonFdb, withAll, uncapped, cap, addBack, actionsUsed, usable);
    }

    /// <summary>
    /// Applies the L2-139 FDB cap bridge to the package summary, coverage issues and insurance audit
    /// and returns the add-back.
    /// </summary>
    public static double ApplyManagementActionCap(RunModel run, IcsCalculationPackage package, IcsInsuranceDetailResult life,
        IcsInsuranceDetailResult market, double nonLife, double catastrophe, double credit,
        double lifeMultiplier = 1, double marketMultiplier = 1)
    {
        var bridge = ManagementActionAddBack(run, life, market, nonLife, catastrophe, credit, lifeMultiplier, marketMultiplier);
        // The cap is reported as applied only when actions were used and the register was usable.
        // Otherwise the summary still shows cap 0 and the full add-back.
        var (before, afterNonFdb, withAll, uncapped, cap, addBack, actionsUsed, usable) = bridge;
        package.Summary.DiversifiedBeforeManagementActions = before;
        package.Summary.DiversifiedAfterNonFdbActions = afterNonFdb;
        package.Summary.ManagementActionFdbCap = cap;
        package.Summary.ManagementActionCapApplied = actionsUsed && usable;
        package.Summary.ManagementActionBasis = Math.Abs(lifeMultiplier - 1) < 1e-12 && Math.Abs(marketMultiplier - 1) < 1e-12
            ? "All five module amounts on the same basis."
            : $"All five module amounts after the local multipliers (life and non-life insurance {lifeMultiplier:P1}, market {marketMultiplier:P1}, credit as in the credit module); the cap is not scaled.";
        if (actionsUsed && !usable) {
            package.CoverageIssues.Add(new IcsCoverageIssue {
                Area = "Management actions", RecordId = "FDB cap",
                Message = "Action impacts require both detailed Life and Market bases plus one scoped, sourced ManagementActions setting and an explicit non-negative InitialFdbLiabilities amount. Favourable credit is not recognised without these inputs."
            });
            package.Modules.Add(new IcsModuleResult { Key = "ManagementActions", Label = "Management actions", Status = IcsCalculationStatus.Partial,
                Method = "No unsupported action credit", Note = "Review paired bases and the initial-FDB limit; no dynamic in-stress rebalancing is permitted."
            });
        }

        package.Summary.ManagementActionFdbCapAddBack = addBack;
        package.InsuranceAudit.Add(new IcsInsuranceAuditRow {
            Area = "Management actions", Component = "Pre-tax diversified bridge", WithoutActions = before,
            AfterNonFdbActions = afterNonFdb, WithAllActions = withAll + addBack, Exposure = cap,
            Method = "L2-139 cap applied once to diversified FDB benefit, not independently to each sub-risk", Status = usable ? IcsCalculationStatus.Complete : IcsCalculationStatus.Partial,
            Source = "L2-138/139; Table 34", Note =
            $"Uncapped post-action diversified={withAll:G17}; FDB benefit={uncapped:G17}; add-back={addBack:G17}. {package.Summary.ManagementActionBasis} Operational/non-insurance and tax are applied subsequently. Modules without paired bases are held constant; they are not before-action valuations."
        });
        return addBack;
    }

    /// <summary>Read-only output of the L2-139 FDB cap bridge (no package mutation).</summary>
    public sealed record ManagementActionBridge(double Before, double AfterNonFdb, double All, double Benefit,
        double Cap, double AddBack, bool ActionUsed, bool Valid);
}
