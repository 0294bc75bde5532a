using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

internal sealed partial class SstCalculation
{
private void BuildLife()
{
    // Life/BVG outflows by run-off factor, on the reporting scale.
    var modelled = new double[9];
    var drivers = new double[9][];
    for (var i = 0; i < 9; i++)
    {
        drivers[i] = new double[50];
    }

    var blocks = new int[9];
    var posAll = new double[50];
    var occasionalOnly = _inputs.Settings.MortalityAdverseOnly;
    var lapseBothWays = _inputs.Settings.LapseAdverseDirection;

    var life = new LifeRun { calculation = this, modelled = modelled, blocks = blocks, drivers = drivers };
    foreach (var l in _liabilities.Where(x => SstItemCatalog.IsLifeBusiness(x.Business)))
    {
        _ct.ThrowIfCancellationRequested();
        var input = l.Input;
        _liabilityLines.TryGetValue(input.Id, out var line);
        var kind = SstLifeModel.Kind(input);
        var row = l.Row;

        // The life risks of an aggregate block (no component terms) are not measured: the row is
        // marked Partial and no driver is created.
        if (kind == MimeNo.Engine.Canada.LicatModelKind.None)
        {
            row.Status = "Partial";
            row.CoverageNote = ("No insurance component terms (ProjectionMode 'Insurance component projection' with a policy count): the life risks of this block are not measured (enter them as LifeAddition items). " + row.CoverageNote).Trim();
            Issue("Warning", "Life", input.Id, input.Id + " (" + input.Name + "): no insurance component terms; its life sensitivities are not modelled.");
            continue;
        }

        var rowCurrency = l.RowCurrency;
        var bvg = l.Business == "Life — occupational pension (BVG)";
        // A participating block with a guaranteed bonus is projected as non-participating; a
        // missing line counts as not guaranteed.
        var participating = kind == LicatModelKind.Participating && line?.GuaranteedBonus != true;
        var baseline = SstLifeModel.Project(_run, input, kind, SstLifeShock.None, t => ModelDf(rowCurrency, t), participating);

        // Scale to the booked valuation: the modelled profile is scaled by the present value of
        // the valued outflows over that of the modelled outflows.
        var (scale, scaleNote) = LifeScale(input, baseline, rowCurrency);
        row.ModelScale = scale;
        row.ModelScaleNote = scaleNote;

        // Converts model units to the SST currency in millions and applies the valuation scale;
        // for example a rate of 1 per SST unit and scale 0.5 turns 2,000,000 into 1.0.
        var fx = RepPer(input.Currency) / _repPerSst / 1e6 * scale;
        var foreign = SstItemCatalog.NormalizeCountry(line?.Country) == "Foreign";
        var terms = input.InsuranceTerms;
        var block = new LifeBlockShocks { lifeRun = life, l = input, kind = kind, participating = participating, rowCurrency = rowCurrency, baseline = baseline, scale = scale, fx = fx };

        void c(int f, string desc, SstLifeShock shock, bool occ)
        {
            block.AddShockRow(f, desc, shock, occ);
        }

        if (kind != LicatModelKind.Annuity)
        {
            // Annuity blocks take the longevity factor (1) and all others the mortality factor
            // (0), so each block adds to exactly one of them.
            c(0, "Mortality × " + SstFactors.MortalityShock(_book).ToString("0.##"), new SstLifeShock { Mortality = SstFactors.MortalityShock(_book) }, occasionalOnly);
        }
        else
        {
            c(1, "Mortality × " + SstFactors.LongevityShock(_book).ToString("0.##"), new SstLifeShock { Mortality = SstFactors.LongevityShock(_book) }, occasionalOnly);
        }

        if (kind == LicatModelKind.Morbidity && terms.MorbidityIncidenceRate > 0)
        {
            c(2, "Incidence × " + SstFactors.DisabilityShock(_book).ToString("0.##"), new SstLifeShock { Incidence = SstFactors.DisabilityShock(_book) }, false);
        }

        if (kind == LicatModelKind.Morbidity && (terms.MorbidityRecoveryRate > 0 || terms.InitiallyDisabled > 0))
        {
            c(3, "Reactivation × " + SstFactors.ReactivationShock(_book).ToString("0.##"), new SstLifeShock { Recovery = SstFactors.ReactivationShock(_book) }, false);
        }

        // BVG business takes the BVG cost shock instead of the general one.
        var costShock = bvg ? SstFactors.CostBvgShock(_book) : SstFactors.CostsShock(_book);
        // Factor indices follow the add and add2 arrays: BVG costs go to 7 and BVG lapses to 8,
        // the general ones to 4 and 5.
        c(bvg ? 7 : 4, "Costs × " + costShock.ToString("0.##"), new SstLifeShock { Expense = costShock }, false);

        if (terms.LapseRate > 0)
        {
            var factor = bvg ? SstFactors.LapseBvgShock(_book, false) : SstFactors.LapseShock(_book, foreign, false);
            double pv(SstLifeShock k, out double outflow)
            {
                return block.ShockChange(k, out outflow);
            }

            var pvAdverse = pv(new SstLifeShock { Lapse = factor }, out _);
            var bothWays = false;
            var alternative = 1d;
            if (lapseBothWays)
            {
                alternative = bvg ? SstFactors.LapseBvgShock(_book, true) : SstFactors.LapseShock(_book, foreign, true);
                // Only when lapse is tested both ways: the alternative factor is taken when its
                // change in RTK is lower (more adverse) than the adverse one's.
                bothWays = pv(new SstLifeShock { Lapse = alternative }, out _) < pvAdverse;
            }

            var order6 = bvg ? 8 : 5;
            c(order6, bothWays
                ? "Lapse × " + alternative.ToString("0.##") + " (fewer lapses adverse, Leben fn. 13)"
                : "Lapse × " + factor.ToString("0.##"), new SstLifeShock { Lapse = bothWays ? alternative : factor }, false);
        }

        for (var t = 0; t < Math.Min(50, baseline.NetOutflow.Length); t++)
        {
            // Only positive outflows are collected, so the fallback MVM profile never carries
            // inflows; years beyond the projection length stay 0.
            posAll[t] += Math.Max(0d, baseline.NetOutflow[t] * fx);
        }

        row.LifeExposure = _out.LifeBlocks.Where(block.IsCountedRow).Sum(x => x.ChangeInRtk);
        row.CoverageNote = ($"Life shocks on the component projection (annual, year-end, SST curve {rowCurrency}), scale {scale:0.####}." + " " + row.CoverageNote).Trim();
        if (MimeNo.Engine.Canada.LicatLiabilityModel.NonProportionalTreaty(terms))
        {
            row.CoverageNote += " " + terms.ReinsuranceTreatyType + ": non-proportional cover is not deducted from the shocked cash flows.";
        }
    }

    // Additional items per factor (LifeAddition...), entered on the SST tab.
    string[] add = ["LifeAdditionMortality", "LifeAdditionLongevity", "LifeAdditionDisability",
        "LifeAdditionReactivation", "LifeAdditionCosts", "LifeAdditionLapses", "LifeAdditionCapitalOption",
        "LifeAdditionCostBvg", "LifeAdditionLapsesBvg"];
    string[] add2 = [$"Mortality × {SstFactors.MortalityShock(_book):0.##} (non-annuity business)", $"Mortality × {SstFactors.LongevityShock(_book):0.##} (annuities)",
        $"Disability incidence × {SstFactors.DisabilityShock(_book):0.##}", $"Reactivation × {SstFactors.ReactivationShock(_book):0.##}",
        $"Costs × {SstFactors.CostsShock(_book):0.##}",
        $"Lapses × {SstFactors.LapseShock(_book, false, false):0.##} (CH) / × {SstFactors.LapseShock(_book, true, false):0.##} (foreign)",
        "Capital take-up ratio × 0.9 or × 1.1 (tab)", $"BVG costs × {SstFactors.CostBvgShock(_book):0.##}",
        $"BVG lapses × {SstFactors.LapseBvgShock(_book, false):0.##}"];
    var addExposure = new Dictionary<string, double>(StringComparer.Ordinal);
    var quantile995 = SstNumerics.Quantile(0.995);
    var sigmaRows = new List<SstRow>();
    var r = 7;
    var profiles = _inputs.Profiles.ToDictionary(x => SstItemCatalog.NormalizeProfileName(x.Name), x => x, StringComparer.Ordinal);
    for (var f = 0; f < 9; f++)
    {
        // The driver is the modelled profile, plus the Profiles row LifeMvm.<factor> when an
        // addition is entered; without any driver it falls back to the life net outflows or a
        // linear run-off.
        var addition = Mio(Item(add[f]));
        var exposure = modelled[f] + addition;
        addExposure[LifeFactorNames[f]] = exposure;
        var driver = new double[50];
        var dNote = string.Empty;
        // A factor with zero exposure keeps an all-zero driver and gets no note.
        if (exposure != 0d)
        {
            driver = drivers[f];
            // A profile is added to the modelled drivers only when an addition is entered and the
            // profile has a non-zero value; otherwise the addition is not given a run-off shape of
            // its own.
            if (Math.Abs(addition) > 0 && profiles.TryGetValue("LifeMvm." + LifeFactorNames[f], out var profile) && profile.Values.Any(v => v != 0))
            {
                driver = (double[])drivers[f].Clone();
                // A profile shorter than 50 years adds nothing to the remaining years, which keep
                // the modelled drivers.
                for (var t = 0; t < 50 && t < profile.Values.Length; t++)
                {
                    driver[t] += Mio(profile.Values[t]);
                }

                dNote = "MVM cash flows: the modelled drivers plus the Profiles row LifeMvm." + LifeFactorNames[f];
            }

            // Fallback order: modelled or profile driver, then the life net outflows, then a
            // linear run-off.
            if (!driver.Any(v => v != 0))
            {
                if (posAll.Any(v => v > 0))
                {
                    driver = (double[])posAll.Clone();
                    dNote = "MVM cash flows: the net outflows of the life blocks (no driver for this factor — Model assumption — a reading of the standard model or a choice it leaves to the insurer; override on the SST tab)";
                }
                else
                {
                    // Weights 1, 0.95, 0.90 … 0.05 in years 0 to 19 and 0 afterwards.
                    driver = Enumerable.Range(0, 50).Select(t => t < 20 ? (20 - t) / 20d : 0d).ToArray();
                    dNote = "MVM cash flows: a linear 20-year run-off (no life cash flows — Model assumption — a reading of the standard model or a choice it leaves to the insurer; override on the SST tab; enter a Profiles row LifeMvm." + LifeFactorNames[f] + ")";
                }
            }
        }

        for (var t = 0; t < 50; t++)
        {
            // One row per factor and year: 9 × 50 rows sharing row number 7 + factor.
            var row = new SstRow { RowNumber = r + f };
            row["name"] = LifeFactorNames[f];
            row["time"] = (double)t;
            row["value"] = driver[t];
            sigmaRows.Add(row);
        }

        _out.LifeFactors.Add(new SstLifeFactorResult
        {
            Order = f + 1,
            Factor = LifeFactorNames[f],
            Shock = add2[f],
            Modelled = Rep(modelled[f]),
            Addition = Rep(addition),
            Exposure = Rep(exposure),
            Sigma = Rep(Math.Abs(exposure) / quantile995),
            Blocks = blocks[f],
            Note = dNote
        });
    }

    _model.Objects["exposureLife"] = addExposure;
    _model.Objects["MVM_CashFlowsLife"] = sigmaRows;

    // BEnettoTilde of the life blocks: the sum of their net present values; when that is
    // negative, the net cash flows of years 16 to 50 are discounted instead, floored at 0.
    var lifeBeTilde = _liabilities
        .Where(x => x.Business is "Life" or "Life — occupational pension (BVG)")
        .Sum(x => x.NetPv);
    // Years 16 to 50 only; NetCf must hold index 50.
    if (lifeBeTilde < 0)
    {
        var unbounded = 0d;
        foreach (var l in _liabilities.Where(x => x.Business is "Life" or "Life — occupational pension (BVG)"))
        {
            for (var t = 16; t <= 50; t++)
            {
                unbounded += l.NetCf[t] * ModelDf(l.RowCurrency, t) * ModelFx(l.RowCurrency, _sst);
            }
        }

        // The fallback value is floored at 0, so the life BEnettoTilde is never negative.
        lifeBeTilde = Math.Max(0, unbounded);
    }

    _beTilde["Life"] = lifeBeTilde;
}

    private (double, string) LifeScale(LiabilityInput l, SstLifeProjection model, string rowCurrency)
    {
        if (LiabilityCashflowBasis.ValuedOnComponentTerms(_run, l))
        {
            return (1, "Valued on its insurance component terms: not scaled.");
        }

        List<Cashflow> valued;
        try
        {
            valued = SolvencyCalculationEngine.BaseLiabilityCashflows(_run, l);
        }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            return (1, "The valuation cash flows could not be read (" + ex.Message + "): not scaled.");
        }

        // Present value of the valued outflows on the row currency's curve.
        var pvValued = valued.Sum(x => Math.Max(0, x.Amount) * Df(rowCurrency, x.TimeYears));
        // The 1e-9 threshold prevents a division by zero or by a tiny modelled present value,
        // which would give an extreme scale.
        if (pvValued <= 1e-9 || model.GrossOutflowPresentValue <= 1e-9)
        {
            return (1, "No positive valuation or modelled outflows: not scaled.");
        }

        // For example valued outflows of 120 against modelled ones of 100 give a scale of 1.2.
        var scale = pvValued / model.GrossOutflowPresentValue;
        return (scale,
            $"Valued on its {(CashflowSpecificationTypes.IsExplicit(l.ValuationCashflowSource) ? "supplied" : "run-off")} cash flows: the shocks are scaled by {scale:G4} = present value of those outflows ÷ present value of the modelled outflows.");
    }

private void BuildHealth()
{
    // Health risk of the VVG health business from the Health Template: standard deviations of
    // individual health and collective compensation.
    var sigmaEk = Mio(Item("HealthSigmaEk"));
    var ktgClaims = Mio(Item("HealthKtgExpectedClaims"));
    double sigmaKtg;
    // KTG: the entered standard deviation, or the expected claims times the coefficient of
    // variation from parameter risk and, with a claim count, random fluctuation.
    if (_inputs.Item("HealthSigmaKtg") is { } explicitSigma)
    {
        sigmaKtg = Mio(explicitSigma);
    }
    else if (ktgClaims > 0)
    {
        var parameterCv = SstFactors.KtgParameterCv(_book);
        var singleClaimCv = SstFactors.KtgSingleClaimCv(_book);
        // The combined CV is sqrt((cv_single² + 1) / n + cv_param²); for example cv_single 1, n
        // 200 and cv_param 0.05 give sqrt(0.01 + 0.0025) ≈ 0.112.
        var combinedCv = _inputs.Item("HealthKtgClaimCount") is { } claimCount && claimCount > 0
            ? Math.Sqrt((singleClaimCv * singleClaimCv + 1) / claimCount + parameterCv * parameterCv)
            : parameterCv;
        // Taking the larger of the two keeps the parameter CV as a floor.
        sigmaKtg = ktgClaims * Math.Max(parameterCv, combinedCv);
    }
    else
    {
        sigmaKtg = 0;
    }

    // The check follows the computation, so a negative entered value or negative expected claims
    // are both rejected.
    if (sigmaEk < 0 || sigmaKtg < 0)
    {
        throw new InvalidDataException("The health standard deviations (HealthSigmaEk, HealthSigmaKtg) cannot be negative.");
    }

    _model.Objects["sensitivityHealth"] = new Dictionary<string, double>(StringComparer.Ordinal)
    {
        ["Individual health"] = sigmaEk,
        ["Collective compensation"] = sigmaKtg
    };
    var asEffect = Mio(Item("HealthAsEffect"));
    // Without an entered effect, the KTG scenario loses the full expected claims.
    var ktgEffect = _inputs.Item("HealthKtgEffect") is { } explicitEffect ? Mio(explicitEffect) : -ktgClaims;
    if (asEffect > 0)
    {
        // the scenario is a loss shock and applies only when adverse.
        Issue("Warning", "Health", "HealthAsEffect", "The anti-selection scenario effect is a gain: the scenario applies only when it is adverse (Kranken §5.3); it is set to 0.");
    }

    // Positive values are clamped to 0 after the warning; zero and losses pass unchanged.
    asEffect = Math.Min(asEffect, 0);

    var scenarios = new List<SstRow>();
    scenarios.Add(new SstRow { RowNumber = 7 });
    scenarios[0]["label"] = "Scenario AS";
    scenarios[0]["effect"] = asEffect;
    scenarios[0]["probability"] = _inputs.Item("HealthAsProbability") ?? SstFactors.HealthScenarioProbability(_book, "AS");
    scenarios.Add(new SstRow { RowNumber = 8 });
    scenarios[1]["label"] = "Scenario KTG";
    scenarios[1]["effect"] = ktgEffect;
    scenarios[1]["probability"] = _inputs.Item("HealthKtgProbability") ?? SstFactors.HealthScenarioProbability(_book, "KTG");
    _model.Objects["scenarioHealth"] = scenarios;

    // The health MVM (HE_MVM of the Health Template) is entered as MvmHealth; its cash flows
    // come from the Profiles row HealthMvm.
    _mvmHealth = Mio(Item("MvmHealth"));
    _model.Objects["MVM_Health"] = _mvmHealth;
    var healthMvm = _inputs.Profiles.FirstOrDefault(x => SstItemCatalog.NormalizeProfileName(x.Name) == "HealthMvm");
    if (healthMvm != null)
    {
        for (var t = 0; t < 50 && t < healthMvm.Values.Length; t++)
        {
            // Years beyond the profile keep their previous values in the array.
            _healthMvmProfile[t] = Mio(healthMvm.Values[t]);
        }
    }

    // BEnettoTilde of the health block: the entered BeTildeHealth, otherwise the net present
    // value of the health blocks.
    if (_inputs.Item("BeTildeHealth") is { } beTildeHealth)
    {
        _beTilde["Health"] = Mio(beTildeHealth);
    }
    else
    {
        // This adds to any existing health value instead of overwriting it.
        _beTilde["Health"] = _beTilde.GetValueOrDefault("Health") + _liabilities.Where(x => x.Business == "Health").Sum(x => x.NetPv);
    }

    _healthExpectedResult = Mio(Item("ExpectedInsuranceResultHealth"));
    if ((sigmaEk > 0 || sigmaKtg > 0) && _mvmHealth == 0)
    {
        Issue("Information", "Health", "MvmHealth", "Health risk is modelled but MvmHealth is 0: enter the health MVM of the Health Template (HE_MVM).");
    }

    if (_liabilities.Any(x => x.Business == "Health") && sigmaEk == 0 && sigmaKtg == 0)
    {
        Issue("Warning", "Health", string.Empty, "Health (VVG) blocks without HealthSigmaEk or KTG items: their insurance risk is not modelled (enter the Health Template results on the SST tab).");
    }
}
}
