/*
 * Computes the life underwriting risk charges of a SAM solvency run, block by block, and then for
 * the whole book. CalculateLife picks one method for each life block. With an insurance model
 * kind, Projection reruns the liability model under each shock and charges the rise in value over
 * an unshocked baseline. With a finite decrement rate, Simplified applies closed-form attachment
 * formulas. Otherwise the block is marked not modelled. LifeRate and ModelScale give Projection
 * its discount rate and a scale onto valuation cash flows, and MassLapseFromSurrenderValue can
 * replace the mass lapse on any path. Block amounts are summed into S, correlated into one figure
 * that an input may override, and listed in _out.LifeRisks; MarketRow appends numbered market-risk
 * rows.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

internal sealed partial class SamCalculation
{
    // ---- Section 5.3-5.8: the life underwriting risks ------------------------------------------------------
    private void CalculateLife()
    {
        // Only life business is taken, and rows of kind "Other liability" are left out, so
        // non-life blocks never reach any of the life sums below.
        var rows = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.Business == "Life").ToList();
        // An optional override; when present it replaces the aggregated life risk further down and
        // silences the unmodelled warning.
        var simple = _inputs.Item("LifeUnderwritingRisk");
        // Counts only non-investment blocks left unmeasured; investment blocks get a note but no
        // count.
        int unmodelled = 0;
        foreach (var row in rows)
        {
            // The indexer requires every filtered row to have a liability input, while the line
            // inputs are optional, so line may be null from here on.
            var l = _liabilityInputs[row.LiabilityId];
            _liabilityLines.TryGetValue(l.Id, out var line);
            var kind = SamClassifier.ModelKind(l, row.Product);
            // A missing, NaN or infinite decrement rate means the simplified route is unavailable.
            bool simpleInput = line?.AnnualDecrementRate is { } qRate && double.IsFinite(qRate);
            // A projection takes precedence over the simplified inputs. The simplified route also
            // needs a positive capital at risk, except for annuities, whose formula uses the best
            // estimate instead.
            if (kind != LicatModelKind.None)
                Projection(row, l, line, kind);
            else if (simpleInput && (row.CapitalAtRisk > 0 || row.Product == "Annuity"))
                Simplified(row, line!);
            else
            {
                // The row stays at zero for every stress unless a surrender value supplies a mass
                // lapse below.
                row.LifeMethod = "Not modelled"; row.Status = "Partial";
                // Investment products are noted separately and are not counted towards the
                // warning.
                if (SamItemCatalog.InvestmentCategory(row.Product) > 0)
                    Note(row, "Investment business without insurance component terms: no life underwriting risk measured (its lapse and expense risks need the projection; enter the component terms or LifeUnderwritingRisk).");
                else { unmodelled++; Note(row, "No insurance component terms (ProjectionMode 'Insurance component projection' with a policy count) and no SAM_CapitalAtRisk with SAM_AnnualDecrementRate: the life underwriting risks are not measured for this block."); }
                // Even an unmodelled block can carry a mass lapse when a finite surrender value is
                // given.
                if (line?.SurrenderValue is { } surrender && double.IsFinite(surrender))
                    MassLapseFromSurrenderValue(row, line, surrender);
            }
            // Within a block only the largest of mass, level up and level down lapse counts, so
            // lapse is never added twice. For example, mass 8, up 5 and down 3 contribute 8.
            row.LifeUndiversified = row.Mortality + row.Longevity + row.DisabilityMedical + row.DisabilityIncome
                + Math.Max(row.MassLapse, Math.Max(row.LapseUp, row.LapseDown)) + row.Expense + row.CatastropheMortality
                + row.CatastropheMorbidity + row.Retrenchment;
        }

        // The lapse direction is the one with the larger total.
        bool levelUp = rows.Sum(x => x.LapseUp) >= rows.Sum(x => x.LapseDown);
        // Ties go to the up direction, and the sum is taken in that same direction across all
        // rows, not block by block.
        double levelTotal = rows.Sum(x => levelUp ? x.LapseUp : x.LapseDown);

        // The warning is raised only when nothing overrides the unmeasured amount.
        if (unmodelled > 0 && simple is null)
            Issue("Warning", "Life underwriting", string.Empty,
                $"{unmodelled} life block(s) without component terms or the simplified inputs: their life underwriting risk is not measured (enter LifeUnderwritingRisk to replace the modelled amount).");

        S.Mortality = rows.Sum(x => x.Mortality); S.Longevity = rows.Sum(x => x.Longevity);
        S.DisabilityMedical = rows.Sum(x => x.DisabilityMedical); S.DisabilityIncome = rows.Sum(x => x.DisabilityIncome);
        // Disability is the plain sum of the medical and income parts, with no diversification
        // between them.
        S.Disability = S.DisabilityMedical + S.DisabilityIncome;
        S.LapseMass = rows.Sum(x => x.MassLapse);
        S.LapseLevel = levelUp ? rows.Sum(x => x.LapseUp) : rows.Sum(x => x.LapseDown);
        // The combined scenario treats mass and level lapse as independent. For example, mass 30
        // and level 40 give sqrt(900 + 1600) = 50.
        S.LapseCombined = Math.Sqrt(S.LapseMass * S.LapseMass + levelTotal * levelTotal);
        // The lapse charge is the worst of the three scenarios, so 50 in the example above.
        S.Lapse = Math.Max(S.LapseMass, Math.Max(S.LapseLevel, S.LapseCombined));
        S.Expense = rows.Sum(x => x.Expense);
        S.CatastropheMortality = rows.Sum(x => x.CatastropheMortality);
        S.CatastropheMorbidity = rows.Sum(x => x.CatastropheMorbidity);
        // When both catastrophe parts are zero the pairing is skipped and the charge is 0.
        S.LifeCatastrophe = S.CatastropheMortality + S.CatastropheMorbidity > 0
            ? SamFactors.Pair(S.CatastropheMortality, S.CatastropheMorbidity, SamFactors.CatastropheCorrelation(_book).Value) : 0;
        S.Retrenchment = rows.Sum(x => x.Retrenchment);
        // These seven amounts are handed to Aggregate in this order, together with the life
        // correlation from the book.
        double[] x = [S.Mortality, S.Longevity, S.Disability, S.Lapse, S.Expense, S.LifeCatastrophe, S.Retrenchment];
        // Negative totals are floored at zero in the undiversified sum.
        S.LifeUndiversified = x.Sum(v => Math.Max(0, v));
        // With no life rows the diversified charge is 0 rather than an aggregate of zeros.
        S.LifeRisk = rows.Count > 0 ? SamFactors.Aggregate(x, SamFactors.LifeCorrelation(_book)) : 0;
        int model = rows.Count(r => r.LifeMethod == "Projection"), simplified = rows.Count(r => r.LifeMethod == "Simplified");
        S.LifeRiskSource = rows.Count == 0 ? "No life business"
            : $"{model} block(s) on their insurance component projections, {simplified} by the simplified calculations of FSI 4.2 Attachments 1–7";
        // The override replaces the result, floored at 0, even when there are no rows. The source
        // text still shows the modelled aggregate for comparison.
        if (simple is { } v1) { S.LifeRisk = Math.Max(0, v1); S.LifeRiskSource = $"SAM tab, LifeUnderwritingRisk (the model gives {SamFactors.Aggregate(x, SamFactors.LifeCorrelation(_book)):N0})"; }

        int step = 0;
        // Without life rows no breakdown lines are written, although S has already been set.
        if (rows.Count == 0) return;
        // Each call increments step, so the breakdown is numbered 1 to 7 in call order.
        void Add(string name, double value, int blocks, string basis) =>
            _out.LifeRisks.Add(new SamLifeRiskResult { Order = ++step, Risk = name, Amount = value, Blocks = blocks, Note = basis });
        // Blocks counts only rows with a positive amount for that risk.
        Add("Mortality", S.Mortality, rows.Count(r => r.Mortality > 0), "+15% to the mortality rates (FSI 4.2 5.3); simplified: 0.15 × CAR × q × n × 1.1^((n − 1) ÷ 2) (Attachment 1)");
        Add("Longevity", S.Longevity, rows.Count(r => r.Longevity > 0), "−10% to the mortality rates and +1 point of improvement (FSI 4.2 6.3); simplified: Attachment 2");
        Add("Disability-morbidity", S.Disability, rows.Count(r => r.DisabilityMedical + r.DisabilityIncome > 0), $"Medical expense {S.DisabilityMedical:N0} (+5% claims, +1 point inflation, 7.8) + income protection and lump sum {S.DisabilityIncome:N0} (+25% incidence, −20% recovery, 7.11)");
        Add("Lapse", S.Lapse, rows.Count(r => r.MassLapse + r.LapseUp + r.LapseDown > 0), $"max(mass {S.LapseMass:N0}, level {(levelUp ? "up" : "down")} {S.LapseLevel:N0}, combined {S.LapseCombined:N0}): mass 40% (70% group), level ±50% in the direction of the larger total (FSI 4.2 8.4–8.8)");
        Add("Expense", S.Expense, rows.Count(r => r.Expense > 0), "+10% expenses and +max(2 points, 20%) expense inflation (FSI 4.2 9.4); simplified: Attachment 5");
        Add("Catastrophe", S.LifeCatastrophe, rows.Count(r => r.CatastropheMortality + r.CatastropheMorbidity > 0), $"Mortality {S.CatastropheMortality:N0} and morbidity {S.CatastropheMorbidity:N0} shock rates for three months, at 0.25 (FSI 4.2 10)");
        Add("Retrenchment", S.Retrenchment, rows.Count(r => r.Retrenchment > 0), "+50% to the retrenchment inception rates (FSI 4.2 11.3); simplified: 0.5 × CAR × q × n (Attachment 7)");
    }

    /// <summary>
    /// Reads the lapse dampening factor from the book.
    /// </summary>
    private double SamFactorsDampening() => SamFactors.LapseDampening(_book).Value;

    // SAM risk-free curve at the liability's duration (10 years when missing), plus the illiquidity
    // premium. Falls back to the run's own risk-free curve when the SAM curve is missing, then to 8%
    // when there is no curve at all.
    private double LifeRate(LiabilityInput l, SamLiabilityChargeResult row, out string source)
    {
        // A missing, non-positive or non-finite duration falls back to 10 years.
        double years = row.Duration is { } d && d > 0 && double.IsFinite(d) ? d : 10;
        var regime = new RegimeCurveSet(_run.RegimeCurves);
        double rate;
        // The SAM risk-free curve for the currency is tried first, as a function of years.
        var curve = regime.Curve("SAM", l.Currency, "RiskFree");
        if (curve is not null)
        {
            rate = curve(years);
            source = $"SAM risk-free curve at the {years:0.0}-year duration";
        }
        else
        {
            // The run's base risk-free curve comes second. An InvalidOperationException from that
            // lookup drops to a flat 8%.
            try { rate = new CurveSet(_run.Curves, false).Rate(_run.Regime, l.Currency, CurveType.RFR, CurveScenario.Base, years); source = $"the run's risk-free curve at the {years:0.0}-year duration (no SAM curve)"; }
            catch (InvalidOperationException) { rate = 0.08; source = "8.0% (no curve for the currency)"; }
        }
        // The premium is added only for eligible blocks, and only when it is positive.
        if (row.IpEligible && S.IlliquidityPremium > 0)
        {
            rate += S.IlliquidityPremium;
            // Shown in basis points, so 0.005 reads as 50 bp.
            source += $", plus the illiquidity premium {S.IlliquidityPremium * 10000:0.#} bp";
        }
        return rate;
    }

    // A block not valued on its component terms is scaled onto the valuation cash flows — EPV of the
    // supplied or rebuilt run-off over the model's own EPV of outflows — so the stress amounts carry
    // that scale. Component-terms blocks stay off the market value, so their scale is 1.
    private (double Scale, string Note) ModelScale(LiabilityInput l, LicatProjection model, double rate)
    {
        // Blocks valued on their component terms already match the model, so they keep a scale of
        // 1.
        if (LiabilityCashflowBasis.ValuedOnComponentTerms(_run, l))
            return (1, "Valued on its insurance component terms: not scaled.");
        List<Cashflow> cf;
        // Only failures that SolvencyCalculationEngine classes as regime calculation failures are
        // caught and give scale 1. Any other exception propagates.
        try { cf = SolvencyCalculationEngine.BaseLiabilityCashflows(_run, l); }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex)) { return (1, "The valuation cash flows could not be read (" + ex.Message + "): not scaled."); }
        // Only positive amounts, the outflows, are discounted, at the same rate the model uses, so
        // the ratio compares like with like.
        double valuation = cf.Sum(x => Math.Max(0, x.Amount) * CanadaMath.DiscountFactor(rate, x.TimeYears));
        // The negated comparisons also catch NaN, and they keep the division from running on zero
        // or tiny values.
        if (!(valuation > 1e-9) || !(model.OutflowPresentValue > 1e-9))
            return (1, "No positive valuation or modelled outflows: not scaled.");
        // For example, valuation outflows of 1,200 against modelled outflows of 1,000 give a scale
        // of 1.2 on every stress.
        double scale = valuation / model.OutflowPresentValue;
        return (scale, $"Valued on its {(CashflowSpecificationTypes.IsExplicit(l.ValuationCashflowSource) ? "supplied" : "run-off")} cash flows: the stresses are scaled by {scale:G4} = present value of those outflows ({valuation:N0}) ÷ present value of the modelled outflows ({model.OutflowPresentValue:N0}).");
    }

    // A component-terms block: the mortality and longevity stresses of 5.3 and 6.3, the
    // disability-morbidity and lapse stresses of 7.8–7.11 and 8.4–8.8 by the structure, expense
    // inflation 9.4, and the catastrophe mortality and morbidity shocks of section 10, each run through
    // the model and compared to the same projection without them.
    private void Projection(SamLiabilityChargeResult row, LiabilityInput l, SamLiabilityLineInput? line, LicatModelKind kind)
    {
        // The method is set first so the counts in CalculateLife see this block as projected.
        row.LifeMethod = "Projection";
        double fx = CanadaCommon.Fx(_run, l.Currency);
        double rate = LifeRate(l, row, out string rateSource);
        row.DiscountRate = rate;
        // The unshocked baseline at the chosen rate. Every stress below is measured against it.
        var baseline = LicatLiabilityModel.Project(_run, l, kind, LicatShock.None, rate, true);
        (row.ModelScale, row.ModelScaleNote) = ModelScale(l, baseline, rate);
        // One factor converts the currency and applies the scale, and every stress amount is
        // multiplied by it.
        double k = fx * (row.ModelScale ?? 1);
        row.ModelPresentValue = baseline.PresentValue * k;
        var terms = l.InsuranceTerms;

        // 5.3 mortality; 6.3 longevity with the improvement addition.
        double mortality = SamFactors.Mortality(_book).Value;
        // A flat multiplier on the mortality rates in every year.
        row.Mortality = SamModelStress(kind, l, baseline, k, new() { Mortality = _ => 1 + mortality });
        double longevity = SamFactors.Longevity(_book).Value, improvement = SamFactors.LongevityImprovement(_book).Value;
        // Longevity also adds an improvement rate on top of the rate multiplier.
        row.Longevity = SamModelStress(kind, l, baseline, k, new() { Mortality = _ => 1 + longevity, ImprovementAddition = improvement });

        // 7.8–7.11: the structure of the contract.
        var notes = new List<string> { $"Projected at {rate:P2} ({rateSource})" };
        // Disability-type stresses apply only to morbidity models with a positive incidence rate.
        // The product name picks which one.
        if (kind == LicatModelKind.Morbidity && terms.MorbidityIncidenceRate > 0)
        {
            if (row.Product == "Medical expense")
            {
                double claims = SamFactors.MedicalClaims(_book).Value, inflation = SamFactors.MedicalInflation(_book).Value;
                // Claims are raised through incidence, and inflation through the escalation
                // addition. Only the upward direction is computed.
                row.DisabilityMedical = SamModelStress(kind, l, baseline, k, new() { Incidence = _ => 1 + claims, EscalationAddition = inflation });
                notes.Add($"medical expense: claims +{claims:P0}, inflation +{inflation:P0} (the downward stress applies only with a premium adjustment mechanism: not modelled)");
            }
            else if (row.Product == "Credit life")
            {
                // Credit life is read as disability morbidity on the retrenchment basis: the incidence
                // rates are retrenchment inception rates.
                double retrenchment = SamFactors.Retrenchment(_book).Value;
                // For credit life the whole incidence stress lands in retrenchment, not
                // disability.
                row.Retrenchment = SamModelStress(kind, l, baseline, k, new() { Incidence = _ => 1 + retrenchment });
                notes.Add($"credit life: the incidence rates are read as retrenchment inception, +{retrenchment:P0}");
            }
            else
            {
                double incidence = SamFactors.DisabilityIncidence(_book).Value, recovery = SamFactors.DisabilityRecovery(_book).Value;
                // The recovery multiplier is floored at zero so a large stress cannot make
                // recoveries negative.
                row.DisabilityIncome = SamModelStress(kind, l, baseline, k, new() { Incidence = _ => 1 + incidence, Recovery = _ => Math.Max(0, 1 - recovery) });
            }
        }

        // 8.4 level stress up and down
        if (terms.LapseRate > 0 || kind != LicatModelKind.Morbidity)
        {
            // Lapse stresses run for every non-morbidity model, and for morbidity models only when
            // they have a positive lapse rate.
            double level = SamFactors.LapseLevel(_book).Value;
            row.LapseUp = SamModelStress(kind, l, baseline, k, new() { Lapse = _ => 1 + level });
            // Floored at zero: with a level of 0.5 the lapse rates are halved.
            row.LapseDown = SamModelStress(kind, l, baseline, k, new() { Lapse = _ => Math.Max(0, 1 - level) });
        }
        // 8.5 the mass lapse in the first year: 40% (70% group) of the policies, or on the surrender
        // value when the block has one.
        if (terms.LapseRate > 0 || kind != LicatModelKind.Morbidity)
        {
            bool group = line?.GroupBusiness == true;
            // The rate is set before the surrender check, so MassLapseFromSurrenderValue finds it
            // already positive and keeps it.
            row.MassLapseRate = SamFactors.MassLapse(_book, group).Value;
            if (line?.SurrenderValue is { } surrender && double.IsFinite(surrender))
                MassLapseFromSurrenderValue(row, line, surrender);
            else
            {
                // Without a surrender value, the mass lapse is projected as an extra lapse in the
                // first year only.
                row.MassLapse = SamModelStress(kind, l, baseline, k, new() { FirstYearLapseAddition = row.MassLapseRate });
                row.MassLapseSource = $"An immediate lapse of {row.MassLapseRate:P0} of the policies projected{(group ? " (group business)" : string.Empty)} (FSI 4.2 8.5)";
            }
        }

        // 9.4: +10% on the expenses and +max(2 points, 20%) of the expense inflation
        double expense = SamFactors.Expense(_book).Value;
        // The larger of an absolute addition and a relative share of the block's own inflation,
        // with a negative inflation treated as 0. At the note's 2 points and 20%, an inflation of
        // 5% gives max(0.02, 0.01) = 0.02.
        double expenseInflation = Math.Max(SamFactors.ExpenseInflationAbsolute(_book).Value, SamFactors.ExpenseInflationRelative(_book).Value * Math.Max(0, terms.ExpenseInflationRate));
        row.Expense = SamModelStress(kind, l, baseline, k, new() { Expense = _ => 1 + expense, ExpenseInflationAddition = expenseInflation });

        // section 10: the catastrophe shock rates maintained for three months
        double shockMonths = SamFactors.CatastropheMonths(_book).Value;
        // Converts the baseline's annual first-year mortality to a monthly per mille figure. For
        // example, 0.0012 a year gives 0.1 per mille a month.
        double firstYearMortalityMille = Math.Max(0, baseline.FirstYearMortalityRate) / 12 * 1000;
        double mortalityShock = SamFactors.MortalityCatastropheRate(_book, firstYearMortalityMille);
        // Annuity models take no catastrophe mortality charge.
        if (kind != LicatModelKind.Annuity)
            row.CatastropheMortality = SamModelStress(kind, l, baseline, k, new() { FirstYearMortalityAddition = mortalityShock * shockMonths });
        // Credit life is left out here because its incidence has already been read as
        // retrenchment.
        if (kind == LicatModelKind.Morbidity && terms.MorbidityIncidenceRate > 0 && row.Product != "Credit life")
        {
            double monthlyMille = terms.MorbidityIncidenceRate / 12 * 1000;
            double shock = SamFactors.MorbidityCatastropheRate(_book, monthlyMille);
            // The monthly shock over the shock months is expressed as a share of the annual
            // incidence. For example, 0.001 a month for 3 months on an incidence of 0.01 gives a
            // factor of 1.3.
            double factor = 1 + shock * shockMonths / terms.MorbidityIncidenceRate;
            // The factor applies only in projection year 0; later years are unchanged.
            row.CatastropheMorbidity = SamModelStress(kind, l, baseline, k, new() { Incidence = y => y == 0 ? factor : 1 });
        }
        notes.Add($"catastrophe: {mortalityShock * 1000:0.000} per mille a month for {shockMonths:0} months on a monthly mortality of {firstYearMortalityMille:0.000} per mille");

        // Participating blocks also record the converted, scaled present value of dividends,
        // floored at zero.
        if (kind == LicatModelKind.Participating)
            row.FutureDiscretionaryBenefits = Math.Max(0, baseline.DividendsPresentValue * k);
        // The scale note is added only when the scale differs from 1.
        if (row.ModelScale is { } scaled && Math.Abs(scaled - 1) > 1e-9) notes.Add(row.ModelScaleNote);
        Note(row, string.Join("; ", notes) + ".");

        // A stress is the rise of the block's modelled net value over the baseline, at the same rate,
        // converted and scaled; a stress that lowers the value is charged 0 (FSI 4.2: the loss of basic
        // own funds).
        double SamModelStress(LicatModelKind kind, LiabilityInput l, LicatProjection baseline, double k, LicatShock shock)
            => Math.Max(0, (LicatLiabilityModel.Project(_run, l, kind, shock, rate, true).PresentValue - baseline.PresentValue) * k);
    }

    // The mass lapse rate applied to the excess of the surrender value over the net best estimate.
    private void MassLapseFromSurrenderValue(SamLiabilityChargeResult row, SamLiabilityLineInput line, double surrenderValue)
    {
        double fx = CanadaCommon.Fx(_run, row.Currency);
        // The rate is fetched only when no earlier step set one, as on the unmodelled and
        // simplified paths.
        if (row.MassLapseRate <= 0) row.MassLapseRate = SamFactors.MassLapse(_book, line.GroupBusiness == true).Value;
        // The surrender value is converted to the reporting currency before the best estimate is
        // subtracted. For example, 120 against a best estimate of 100 leaves 20, and at a 40% rate
        // the charge is 8.
        double basis = Math.Max(0, surrenderValue * fx - row.NetBestEstimate);
        row.MassLapse = row.MassLapseRate * basis;
        row.MassLapseSource = $"{row.MassLapseRate:P0} × max(surrender value {surrenderValue * fx:N0} − net best estimate {row.NetBestEstimate:N0}, 0) (FSI 4.2 8.5)";
    }

    // FSI 4.2 Attachments 1–7: life underwriting risk without an insurance liability model.
    private void Simplified(SamLiabilityChargeResult row, SamLiabilityLineInput line)
    {
        row.LifeMethod = "Simplified";
        // A negative or missing decrement rate counts as 0. The term is at least 1 year, and a
        // missing duration counts as 1.
        double q = Math.Max(0, line.AnnualDecrementRate ?? 0), n = Math.Max(1, row.Duration ?? 1);
        // An accumulation factor ((1 + r)^n − 1) ÷ r, which becomes n at a zero rate. For example,
        // 5% over 2 years gives 2.05.
        static double Annuity(double rate, double years) => Math.Abs(rate) < 1e-12 ? years : (Math.Pow(1 + rate, years) - 1) / rate;
        // The growth term is raised to (n − 1) ÷ 2. At the 1.1 the notes quote and n = 5 it is
        // 1.1^2 = 1.21.
        double car = row.CapitalAtRisk, growth = Math.Pow(SamFactors.SimplifiedGrowth(_book).Value, (n - 1) / 2);
        // The product category keys the attachment.
        var notes = new List<string> { $"Simplified (FSI 4.2 Attachments): q {q:P3}, n {n:0.0}, CAR {car:N0}" };
        // The monthly per mille decrement keys the catastrophe rate.
        double shockMonths = SamFactors.CatastropheMonths(_book).Value, shockMille = q / 12 * 1000;
        switch (row.Product)
        {
            // Annuities use the floored best estimate in place of the capital at risk.
            case "Annuity": // Attachment 2: the −10% decrement shock, times n and growth
                row.Longevity = SamFactors.SimplifiedLongevity(_book).Value * Math.Max(0, row.NetBestEstimate) * q * n * growth;
                notes.Add("longevity 0.25 × BE × q × n × 1.1^((n − 1) ÷ 2) (Attachment 2)");
                break;
            case "Income protection" or "Lump-sum disability or dread disease": // Attachment 3, without the recovery term
                row.DisabilityIncome = SamFactors.SimplifiedDisability(_book).Value * car * q * n * growth;
                // The shock months are capped at the term in months, so a 2-month term shocks for
                // 2 months, not the full period.
                row.CatastropheMorbidity = SamFactors.MorbidityCatastropheRate(_book, shockMille) * car * Math.Min(n * 12, shockMonths);
                notes.Add("disability 0.25 × CAR × q × n × 1.1^((n − 1) ÷ 2) (Attachment 3, without the recovery term); morbidity catastrophe (Attachment 6)");
                break;
            case "Credit life": // Attachment 7
                row.Retrenchment = SamFactors.SimplifiedRetrenchment(_book).Value * car * q * n;
                notes.Add("retrenchment 0.5 × CAR × q × n (Attachment 7)");
                break;
            // This leaves the row Partial with no life amounts apart from any expense or mass
            // lapse.
            case "Medical expense": // no simplified calculation
                notes.Add("medical expense has no simplified calculation: not measured");
                row.Status = "Partial";
                break;
            // Any product name not matched above falls here. At the quoted 0.15, a capital at risk
            // of 1,000,000 with q = 0.002 and n = 5 gives 0.15 × 1,000,000 × 0.002 × 5 × 1.21 =
            // 1,815.
            default: // Attachment 1
                row.Mortality = SamFactors.SimplifiedMortality(_book).Value * car * q * n * growth;
                row.CatastropheMortality = SamFactors.MortalityCatastropheRate(_book, shockMille) * car * Math.Min(n * 12, shockMonths);
                notes.Add("mortality 0.15 × CAR × q × n × 1.1^((n − 1) ÷ 2) (Attachment 1); mortality catastrophe (Attachment 6)");
                break;
        }
        // Attachment 5: the expense stress scaled with the annuity factors of the expected and the
        // stressed inflation.
        if (row.InvestmentExpenses > 0 || line.Expenses12m is not null)
        {
            // E is the row's investment expenses, even when only Expenses12m triggered this block.
            // The input ExpectedInflation beats the book's default.
            double e = row.InvestmentExpenses, i = _inputs.Item("ExpectedInflation") ?? SamFactors.ExpectedInflation(_book).Value;
            // Stressed inflation is the expected rate plus the larger of the absolute and relative
            // additions. For example, 5% becomes 7% at 2 points and 20%.
            double k = i + Math.Max(SamFactors.ExpenseInflationAbsolute(_book).Value, SamFactors.ExpenseInflationRelative(_book).Value * i);
            // A flat expense loading over n years, plus the extra expense accumulated at the
            // stressed inflation over the expected one, floored at 0.
            row.Expense = Math.Max(0, SamFactors.Expense(_book).Value * n * e + (Annuity(k, n) - Annuity(i, n)) * e);
            notes.Add($"expense 0.1 × n × E + (ä(k) − ä(i)) × E with i {i:P1}, k {k:P1} (Attachment 5)");
        }
        // A finite surrender value adds a mass lapse charge here, as in the other paths.
        if (line.SurrenderValue is { } surrender && double.IsFinite(surrender))
            MassLapseFromSurrenderValue(row, line, surrender);
        // All notes of the block are joined into one sentence.
        Note(row, string.Join("; ", notes) + ".");
    }

    // ---- Section 4: the interest rate, equity, property, currency and concentration risks ------------------
    private void MarketRow(string risk, string sub, string scenario, double assetChange, double liabilityChange, double requirement, bool used, string note) =>
        _out.MarketRisks.Add(new SamMarketRiskResult
        {
            Order = _out.MarketRisks.Count + 1, Risk = risk, SubRisk = sub, Scenario = scenario,
            AssetChange = assetChange, LiabilityChange = liabilityChange, Requirement = requirement, Used = used, Note = note
        });
}
