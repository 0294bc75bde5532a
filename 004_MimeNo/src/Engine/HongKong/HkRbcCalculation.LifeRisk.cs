/*
 * Measures life insurance risk for the long-term liability blocks. Each block first gets its MOCE
 * from a supplied value or a rate; blocks with no model kind stop there, and the rest are
 * projected at the rate from LifeRate and stressed through Stresses, with the amounts written to
 * their charge rows. Two choices are made once over all blocks (the category 4 morbidity stress
 * and mass lapse against level and trend), so the per-block morbidity and lapse amounts can only
 * be set after the block loop. Per part, Aggregates and MoceCharges feed correlation aggregates,
 * and a supplied LifeInsuranceRiskCapital total replaces the modelled part amounts at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    /// <summary>r.25–r.59 of the Guideline and Schedule 7: per block, measure stressed cash flows on its insurance component projection, aggregate by the diversification table, sum.</summary>
    private void CalculateLifeInsurance()
    {
        // Only long-term rows other than "Other liability" are charged; the same list later gives
        // the MOCE total and the source text.
        var liabilityChargeRows = _out.Liabilities
            .Where(x => x.LiabilityKind != "Other liability" && x.Business == "Long-term")
            .ToList();
        // When present, this total replaces the modelled part amounts at the end, which is why
        // unmodelled blocks are then not flagged as partial.
        var riskCapital = _inputs.Item("LifeInsuranceRiskCapital");
        var mocOverride = _inputs.Item("MoceRate");
        var unmodelledMoceBlocks = 0;
        foreach (var chargeRow in liabilityChargeRows)
        {
            var liability = _liabilityInputs[chargeRow.LiabilityId];
            // A block may have no line; blockLine is then null and every later use goes through
            // null-conditionals.
            _liabilityLines.TryGetValue(liability.Id, out var blockLine);
            var currency = CanadaCommon.Fx(_run, liability.Currency);
            var moceSupplied = false;
            // Only a finite supplied MOCE is used, floored at zero and converted; e.g. −5 gives 0,
            // and NaN falls through to the rate or zero below.
            if (blockLine?.Moce is { } suppliedMoce && double.IsFinite(suppliedMoce))
            {
                moceSupplied = true;
                // moceSupplied also keeps the block out of the modelled MOCE allocation after the
                // loop.
                chargeRow.Moce = Math.Max(0, suppliedMoce) * currency;
                chargeRow.MoceSource = "Liabilities tab, HKRBC_Moce";
            }
            var kind = HkRbcClassifier.ModelKind(liability, chargeRow.Class);
            if (kind == LicatModelKind.None)
            {
                if (!moceSupplied)
                {
                    if (mocOverride is { } moc)
                    {
                        // Example: a net current estimate of 1,000 at a MoceRate of 6% gives 60; a
                        // negative estimate gives 0.
                        chargeRow.Moce = Math.Max(0, chargeRow.NetCurrentEstimate) * Math.Max(0, moc);
                        chargeRow.MoceSource = $"MoceRate {moc:P2} × the net current estimate";
                    }
                    else
                    {
                        chargeRow.MoceSource = "Not modelled and no HKRBC_Moce or MoceRate: 0";
                        // Counted so that one Information issue covers all such blocks after the
                        // loop.
                        unmodelledMoceBlocks++;
                    }
                }
                // Marked partial and warned only when no company total will replace the modelled
                // amounts.
                if (riskCapital is null)
                {
                    chargeRow.Status = "Partial";
                    chargeRow.CoverageNote = $"No insurance component terms (ProjectionMode 'Insurance component projection' with a policy count): the life risks are not measured for this block. {chargeRow.CoverageNote}".Trim();
                    Issue("Warning", "Life insurance risk", liability.Id, $"{liability.Id} ({liability.Name}): no insurance component terms; no life insurance risk.");
                }
                continue;
            }
            // A missing matching adjustment counts as 0, so the rate is then the curve rate alone.
            var rate = LifeRate(liability, chargeRow.MatchingAdjustment.GetValueOrDefault(), out var rateSource);
            chargeRow.DiscountRate = rate;
            chargeRow.DiscountRateSource = rateSource;
            // The measurement model: the insurance component projection, its same-basis BEL.
            var projection = LicatLiabilityModel.Project(_run, liability, kind, LicatShock.None, rate, true);
            // The projection is in the block's own currency; convert it at that currency's rate.
            (double factor, string scaleNote) = ModelScale(liability, projection, rate);
            chargeRow.ModelScale = factor;
            chargeRow.ModelScaleNote = scaleNote;
            // The FX rate times the model scale (1 when the row has none); this same factor is
            // passed to Stresses as k, so every stressed amount is on the basis of
            // ModelPresentValue.
            var fx = currency * (chargeRow.ModelScale ?? 1d);
            chargeRow.ModelPresentValue = projection.PresentValue * fx;
            if (kind == LicatModelKind.Participating)
            {
                // r.46: the market-consistent value of the fund's future discretionary benefits.
                chargeRow.FutureDiscretionaryBenefits = Math.Max(0, projection.DividendsPresentValue * fx);
            }
            // Stresses also writes the row's ExpenseRegion and MorbidityCategory and prepends its
            // own notes to CoverageNote.
            var stresses = Stresses(liability, blockLine, chargeRow, kind, rate, fx, projection);
            chargeRow.Mortality = stresses.Mortality;
            chargeRow.Longevity = stresses.Longevity;
            chargeRow.LifeCatastrophe = stresses.Catastrophe;
            chargeRow.LapseUp = stresses.LapseUp;
            chargeRow.LapseDown = stresses.LapseDown;
            chargeRow.MassLapse = stresses.MassLapse;
            chargeRow.Expense = stresses.Expense;
            // Prepended after Stresses ran, so the note reads rate first, then expense region and
            // morbidity, then any earlier text.
            chargeRow.CoverageNote = $"Life risks on the block's insurance component projection, discounted at {rate:P2} ({rateSource}). {chargeRow.CoverageNote}".Trim();
            if (chargeRow.FdbAbsorption > 0)
            {
                chargeRow.CoverageNote += $" {chargeRow.FdbAbsorption:P0} of each life stress is absorbed by future discretionary benefits (HKRBC_FdbAbsorption).";
            }
            if (liability.InsuranceTerms is { } terms && LicatLiabilityModel.NonProportionalTreaty(terms))
            {
                chargeRow.CoverageNote += $" {terms.ReinsuranceTreatyType}: non-proportional cover is not deducted from the stressed cash flows.";
            }
            // moceSupplied travels with the block so the MOCE loop below can skip it.
            _lifeBlocks.Add(new LifeBlock(chargeRow, stresses, moceSupplied));
        }
        // Only blocks whose Stresses measured a category 4 morbidity stress take part in the
        // insurer-wide choice.
        var cat4 = _lifeBlocks.Where(x => x.Stresses.Category4).ToList();
        S.MorbidityCategory4Inception = cat4.Sum(x => x.Stresses.Inception4 * (1 - x.Row.FdbAbsorption));
        S.MorbidityCategory4Recovery = cat4.Sum(x => x.Stresses.Recovery4 * (1 - x.Row.FdbAbsorption));
        // Recovery is chosen only when its total net of FDB absorption strictly exceeds inception;
        // e.g. inception 100 and recovery 120 puts every category 4 block on recovery, and a tie
        // stays on inception.
        _category4Recovery = S.MorbidityCategory4Recovery > S.MorbidityCategory4Inception;
        // Empty when there is no category 4 block.
        S.MorbidityCategory4Stress = cat4.Count == 0 ? string.Empty : _category4Recovery ? "Recovery rates −20%" : "Inception rates";
        foreach (var block in _lifeBlocks)
        {
            // Needs _category4Recovery, so it must follow the choice above.
            block.Row.Morbidity = block.Stresses.MorbidityAmount(_category4Recovery);
        }
        // r.59(1): level and trend lapse is measured for the insurer as a whole - Σ_j max(up_j, down_j, 0) -
        // against ONE insurer-wide mass lapse over all the blocks.
        S.LapseLevelTrend = _lifeBlocks.Sum(x => x.Stresses.LevelTrend * (1 - x.Row.FdbAbsorption));
        S.LapseMass = _lifeBlocks.Sum(x => Math.Max(0, x.Stresses.MassLapse) * (1 - x.Row.FdbAbsorption));
        // Mass lapse binds only if strictly larger; e.g. level and trend 300 against mass 250
        // leaves every block on level and trend.
        _massLapse = S.LapseMass > S.LapseLevelTrend;
        S.LapseComponent = _lifeBlocks.Count == 0 ? string.Empty : _massLapse ? "Mass lapse" : "Level and trend";
        // r.59(2)-(3): per-block amounts use their own direction on the binding branch; r.59(4): Σ max(mass lapse, 0).
        foreach (var block in _lifeBlocks)
        {
            var stresses = block.Stresses;
            block.Row.Lapse = stresses.Lapse(_massLapse);
            // No direction when the block's lapse amount is zero or negative; on the level and
            // trend branch a tie between up and down reads "Up".
            block.Row.LapseDirection = block.Row.Lapse <= 0 ? string.Empty
                : _massLapse ? "Mass lapse" : stresses.LapseUp >= stresses.LapseDown ? "Up" : "Down";
            // Uses the chosen morbidity and lapse, net of FDB absorption; catastrophe and expense
            // are not floored here. The result later weights each block's share of its part's
            // MOCE.
            block.Row.LifeRiskUndiversified = (stresses.Mortality + stresses.Longevity + stresses.Catastrophe + stresses.MorbidityAmount(_category4Recovery) + block.Row.Lapse + stresses.Expense) * (1 - block.Row.FdbAbsorption);
        }

        var correlation = HkRbcFactors.LifeCorrelation(_book);
        var order = 0;
        // Parts are grouped by name regardless of case.
        foreach (var part in _lifeBlocks.GroupBy(x => x.Row.Part, StringComparer.OrdinalIgnoreCase))
        {
            var risks = Aggregates(part, true);
            var riskAmounts = Aggregates(part, false);
            var state = Part(part.Key);
            state.LifeWithoutLac = HkRbcFactors.Aggregate(riskAmounts, correlation);
            // With loss absorbing capacity the amount is capped at the amount without it, so
            // absorption never raises a part's charge.
            state.LifeWithLac = Math.Min(HkRbcFactors.Aggregate(risks, correlation), state.LifeWithoutLac);
            // r indexes HkRbcFactors.LifeRisks and both arrays from Aggregates, so those three
            // orders must agree.
            for (var r = 0; r < 6; r++)
            {
                var risk = HkRbcFactors.LifeRisks[r];
                var note = risk switch
                {
                    "Lapse" => _massLapse
                        ? $"Mass lapse bites for the insurer as a whole ({S.LapseMass:N0} against level and trend {S.LapseLevelTrend:N0}): Σ max(mass lapse, 0) over the blocks (r.59(1), (4))"
                        : $"Level and trend bites for the insurer as a whole ({S.LapseLevelTrend:N0} against mass lapse {S.LapseMass:N0}): Σ max(up, down, 0) over the blocks — {part.Count(x => x.Row.LapseDirection == "Up")} up, {part.Count(x => x.Row.LapseDirection == "Down")} down (r.59(1)–(2))",
                    "Life catastrophe" => "Net over the blocks, then floored at zero (r.56: the insurer as a whole)",
                    "Expense" => "Net over the blocks, then floored at zero (r.58: all homogeneous risk groups together)",
                    _ => "Σ max(reduction in net asset value, 0) over the blocks",
                };
                // Order keeps counting across parts, giving one running sequence over all rows.
                _out.LifeRisks.Add(new HkRbcLifeRiskResult
                {
                    Order = ++order,
                    Part = part.Key,
                    Risk = risk,
                    AmountWithoutLac = riskAmounts[r],
                    Amount = risks[r],
                    Blocks = part.Count(),
                    Note = note,
                });
            }
        }
        // The totals sum the with-LAC amounts of every part.
        S.Mortality = _out.LifeRisks.Where(x => x.Risk == "Mortality").Sum(x => x.Amount);
        S.Longevity = _out.LifeRisks.Where(x => x.Risk == "Longevity").Sum(x => x.Amount);
        S.LifeCatastrophe = _out.LifeRisks.Where(x => x.Risk == "Life catastrophe").Sum(x => x.Amount);
        S.Morbidity = _out.LifeRisks.Where(x => x.Risk == "Morbidity").Sum(x => x.Amount);
        S.Lapse = _out.LifeRisks.Where(x => x.Risk == "Lapse").Sum(x => x.Amount);
        S.Expense = _out.LifeRisks.Where(x => x.Risk == "Expense").Sum(x => x.Amount);
        S.LifeRiskUndiversified = S.Mortality + S.Longevity + S.LifeCatastrophe + S.Morbidity + S.Lapse + S.Expense;
        S.LifeRiskSource = _lifeBlocks.Count > 0 ? $"{_lifeBlocks.Count} block(s) modelled on their insurance component projections" : liabilityChargeRows.Count > 0 ? "No block modelled" : "No long-term business";

        // r.25: each sub-risk's capital charge × the MOCE share, aggregated with Sch. 7 Table 1 within each part.
        // Within each part the aggregate allocates pro rata to the standalone margins.
        var moceShare = HkRbcFactors.MoceShareOfCapital(_book).Value;
        var moceCorrelation = HkRbcFactors.MoceCorrelation(_book);
        // Blocks whose MOCE came from the Liabilities tab keep it; only the rest are grouped by
        // part and allocated.
        foreach (var part in _lifeBlocks.Where(x => !x.MoceSupplied).GroupBy(x => x.Row.Part, StringComparer.OrdinalIgnoreCase))
        {
            var charges = MoceCharges(part, moceShare);
            var partMoce = HkRbcFactors.Aggregate(charges, moceCorrelation);
            // Keyed by liability id regardless of case, so each id may appear only once within a
            // part or ToDictionary throws.
            var standalone = part.ToDictionary(b => b.Row.LiabilityId, b => b.Row.LifeRiskUndiversified, StringComparer.OrdinalIgnoreCase);
            var totalStandalone = standalone.Values.Sum();
            foreach (var block in part)
            {
                // Example: a part MOCE of 90 over standalone margins of 200 and 100 gives 60 and
                // 30; when the total is not above 1e-9, every block in the part gets 0.
                block.Row.Moce = totalStandalone > 1e-9 ? partMoce * standalone[block.Row.LiabilityId] / totalStandalone : 0;
                block.Row.MoceSource = $"r.25: {moceShare:0.0000} × each sub-risk's capital requirement (mortality, longevity, morbidity, expense, level and trend lapse), " +
                    $"aggregated with Sch. 7 Table 1 over the {(HkRbcItemCatalog.IsRestricted(part.Key) ? $"restricted capital component {part.Key}" : "rest of the long-term business")} ({partMoce:N0}) and allocated pro rata to the blocks' standalone margins";
            }
        }
        if (unmodelledMoceBlocks > 0)
        {
            Issue("Information", "MOCE", string.Empty, $"{unmodelledMoceBlocks} long-term block(s) not modelled without HKRBC_Moce or MoceRate: their MOCE is 0.");
        }
        // A supplied total, floored at zero, replaces the modelled amounts of every part.
        if (riskCapital is { } total)
        {
            // r.22: the company's life insurance risk capital replaces the modelled amounts, spread over the
            // parts in proportion to them.
            total = Math.Max(0, total);
            // Each part's modelled with-LAC amount, floored at zero, is its weight in the spread.
            var partValues = _parts.Values.ToDictionary(p => p.Name, p => Math.Max(0, p.LifeWithLac), StringComparer.OrdinalIgnoreCase);
            var partSum = partValues.Values.Sum();
            foreach (var part in _parts.Values)
            {
                // All parts are reset first, so any part without a positive weight ends at zero.
                part.LifeWithLac = 0;
                part.LifeWithoutLac = 0;
            }
            if (partSum > 1e-9)
            {
                foreach (var part in _parts.Values)
                {
                    // Example: a total of 1,000 over weights 300 and 200 gives 600 and 400; the
                    // without-LAC amount is set equal.
                    part.LifeWithLac = total * partValues[part.Name] / partSum;
                    part.LifeWithoutLac = part.LifeWithLac;
                }
            }
            else
            {
                // With no positive modelled amount, the whole total goes to the "Rest of business"
                // part.
                var rest = Part("Rest of business");
                rest.LifeWithLac = total;
                rest.LifeWithoutLac = total;
            }
            S.LifeRiskSource = "HKRBC tab, LifeInsuranceRiskCapital" + (partSum > 1e-9 ? ", spread over the parts by the modelled amounts" : string.Empty);
        }
        // Summed over every long-term charge row, including supplied and unmodelled MOCE.
        S.MoceLongTerm = liabilityChargeRows.Sum(x => x.Moce);
    }

    /// <summary>r.57 Table 7: the morbidity category of a block, from its line or else from its name.</summary>
    private static (string Category, string Note) MorbidityCategoryOf(LiabilityInput l, HkRbcLiabilityLineInput? line)
    {
        // A category the company sets on the line is definitive (r.57's Notes define the four groups).
        var supplied = HkRbcItemCatalog.NormalizeMorbidityCategory(line?.MorbidityCategory);
        // A non-empty normalized category from the line wins outright.
        if (supplied.Length > 0)
        {
            return (supplied, "HKRBC_MorbidityCategory");
        }
        // The class and name are matched in lower case, one category at a time, so a text hitting
        // terms of two categories gets the earlier one.
        var text = $" {l.LiabilityClass} {l.Name} ".ToLowerInvariant();
        if (text.IsAny("medical expense", "medical reimbursement", "hospital expense", "medical insurance", "vhis"))
        {
            return ("1 — Medical expenses", "category 1 (medical expenses) from the name");
        }
        if (text.IsAny("critical illness", "dread disease", "cancer", "lump sum", "accidental death", "dismemberment"))
        {
            return ("2 — Lump sum on a health event", "category 2 (lump sum) from the name");
        }
        if (text.IsAny("hospital cash", "hospital income", "hospital indemnity", "short-term disability", "short term disability", "personal accident", "group income"))
        {
            return ("3 — Short-term recurring payments", "category 3 (short-term recurring payments) from the name");
        }
        // Anything unmatched falls to category 4, and the note asks for an explicit category.
        return ("4 — Long-term recurring payments", "category 4 (long-term recurring payments: disability income, long-term care) by default; set HKRBC_MorbidityCategory");
    }

    /// <summary>
    /// k scales each fall in present value into the reporting currency; baseline is the unstressed
    /// projection that each stress is measured against.
    /// </summary>
    private LifeStresses Stresses(LiabilityInput l, HkRbcLiabilityLineInput? line, HkRbcLiabilityChargeResult row, LicatModelKind kind, double rate, double k, LicatProjection baseline)
    {
        var t = l.InsuranceTerms;
        var mortality = HkRbcFactors.Mortality(_book).Value;
        var longevity = HkRbcFactors.Longevity(_book).Value;
        var lapse = HkRbcFactors.Lapse(_book).Value;
        // The line's region wins; otherwise the region is derived from the block's currency.
        var region = HkRbcItemCatalog.NormalizeExpenseRegion(line?.ExpenseRegion);
        var regionSource = "HKRBC_ExpenseRegion";
        if (region.Length == 0)
        {
            region = HkRbcItemCatalog.ExpenseRegionOfCurrency(l.Currency);
            regionSource = $"from the currency {l.Currency}";
        }
        row.ExpenseRegion = region;
        var expenseRisk = HkRbcFactors.Expense(_book, region).Value;
        // A non-finite inflation rate, or no terms, means no expected inflation.
        var inflation = t is not null && double.IsFinite(t.ExpenseInflationRate) ? t.ExpenseInflationRate : 0d;
        // One year beyond the projection, never below 2; e.g. 20 projection years give a horizon
        // of 21 and 22 multipliers.
        var horizon = Math.Max(1, t?.ProjectionYears ?? 1) + 1;
        var multiplier = new double[horizon + 1];
        // Year 0 carries the level shock alone; each later year compounds the extra inflation
        // relative to the expected rate. Example: a 5% shock, 2% expected and 1% extra gives 1.05
        // × 1.03 / 1.02 ≈ 1.0603 in year 1. The 1e-9 floor keeps the divisor positive if inflation
        // is at or below −100%.
        multiplier[0] = 1 + expenseRisk;
        for (var index = 1; index <= horizon; index++)
        {
            // r.58: the expected rate plus the expected yearly real rate of increase, the incremental RBC charged.
            multiplier[index] = multiplier[index - 1] * (1 + inflation + HkRbcFactors.ExpenseInflation(_book, region, index)) / Math.Max(1e-9, 1 + inflation);
        }
        row.CoverageNote = $"Expense region: {region} ({regionSource}). {row.CoverageNote}".Trim();
        double morbidity = 0, category4Inception = 0, category4Recovery = 0;
        var category4 = false;
        if (kind == LicatModelKind.Morbidity)
        {
            var (category, categoryNote) = MorbidityCategoryOf(l, line);
            // The line's flag wins; otherwise terms of 5 years or less count as short-term, and
            // missing terms count as not short-term.
            var shortTerm = line?.ShortTermCover ?? t is { ProjectionYears: <= 5 };
            var incidence = HkRbcFactors.MorbidityIncidence(_book, category, shortTerm).Value;
            row.MorbidityCategory = $"{category}; original term {(shortTerm ? "5 years or less" : "over 5 years")}";
            // With a positive incidence rate in the terms, non-category-4 blocks are stressed on
            // incidence; otherwise on recovery.
            var incidenceOnly = t is { MorbidityIncidenceRate: > 0 };
            double Incidence(LicatShock s) => Runoff(s);
            if (category == "4 — Long-term recurring payments")
            {
                // r.57: the company's own choice between the two stresses, applied to the whole loss.
                category4 = true;
                // Both stresses are kept for the insurer-wide choice; the larger one here is
                // replaced later by the chosen one.
                category4Inception = Incidence(new LicatShock { Incidence = _ => 1 + incidence });
                category4Recovery = Incidence(new LicatShock { Recovery = _ => Math.Max(0, 1 - incidence) });
                morbidity = Math.Max(category4Inception, category4Recovery);
            }
            else
            {
                var incidenceRate = incidence;
                morbidity = incidenceOnly ? Incidence(new LicatShock { Incidence = _ => 1 + incidenceRate }) : Incidence(new LicatShock { Recovery = _ => Math.Max(0, 1 - incidenceRate) });
            }
            row.CoverageNote = $"Morbidity: {category} ({categoryNote}), {incidence:P0} (r.57 Table 7).{(category == "4 — Long-term recurring payments" ? string.Empty : (incidenceOnly ? string.Empty : " The TBU's recovery rates (a 100% decrease) are set; the company has none."))} {row.CoverageNote}".Trim();
        }
        // Experience: the affected runoffs.
        double lapseUp = 0, lapseDown = 0, mass = 0;
        // Lapse stresses need terms, and morbidity blocks also need a positive lapse rate;
        // otherwise all three stay 0.
        if (t is not null && (t.LapseRate > 0 || kind != LicatModelKind.Morbidity))
        {
            lapseUp = Runoff(new LicatShock { Lapse = _ => 1 + lapse });
            lapseDown = Runoff(new LicatShock { Lapse = _ => Math.Max(0, 1 - lapse) });
            // Mass lapse adds a first-year lapse whose size depends on whether the row is group
            // business.
            mass = Runoff(new LicatShock { FirstYearLapseAddition = HkRbcFactors.MassLapse(_book, row.GroupBusiness).Value });
        }
        var mortalityUp = Runoff(new LicatShock { Mortality = _ => 1 + mortality });
        var longevityDown = Runoff(new LicatShock { Mortality = _ => Math.Max(0, 1 - longevity) });
        var catastrophe = Runoff(new LicatShock { FirstYearMortalityAddition = HkRbcFactors.Catastrophe(_book).Value });
        // r.55(3)(c): the level and trend expense risk revalues the insurer's expenses on the inflation growth curve.
        var expense = Runoff(new LicatShock { Expense = year => multiplier[year <= 0 ? 0 : Math.Min(year, horizon)] });
        return new LifeStresses(mortalityUp, longevityDown, catastrophe, morbidity, lapseUp, lapseDown, mass, expense) { Category4 = category4, Inception4 = category4Inception, Recovery4 = category4Recovery };

        // The fall in net asset value under a stress: the block's stressed reserve less its base
        // reserve, on the projection's discount rate, in the reporting currency at the block's scale.
        double Runoff(LicatShock shock) => (LicatLiabilityModel.Project(_run, l, kind, shock, rate, true).PresentValue - baseline.PresentValue) * k;
    }

    /// <summary>The part's six life risk amounts in the order of Sch. 7 Table 4 (mortality, longevity, life
    /// catastrophe, morbidity, lapse, expense): Σ max(block, 0) over the blocks, the life catastrophe and
    /// expense net over the blocks and then floored at zero (r.56, r.58); with loss absorbing capacity each
    /// block net of its FDB absorption.</summary>
    private static double[] Aggregates(IEnumerable<LifeBlock> part, bool withLac)
    {
        // With loss absorbing capacity the sum goes through NetOfFdb; without it each block counts
        // in full.
        double Sum(Func<LifeBlock, double> f) => withLac ? NetOfFdb(f, part) : part.Sum(f);
        // Lapse is not floored per block because each row's Lapse was already set on the binding
        // branch. Catastrophe and expense net across blocks before the floor, so +40 and −60 give
        // 0.
        return [Sum(b => Math.Max(0, b.Stresses.Mortality)), Sum(b => Math.Max(0, b.Stresses.Longevity)),
            Math.Max(0, Sum(b => b.Stresses.Catastrophe)), Sum(b => Math.Max(0, b.Row.Morbidity)),
            Sum(b => b.Row.Lapse), Math.Max(0, Sum(b => b.Stresses.Expense))];
    }

    /// <summary>r.25: the MOCE share of each sub-risk's capital requirement over the part's blocks, in the
    /// order of Sch. 7 Table 1 (mortality, longevity, morbidity, expense, level and trend lapse).</summary>
    private static double[] MoceCharges(IEnumerable<LifeBlock> part, double share) =>
        [share * part.Sum(b => Math.Max(0, b.Stresses.Mortality)), share * part.Sum(b => Math.Max(0, b.Stresses.Longevity)),
         share * part.Sum(b => Math.Max(0, b.Row.Morbidity)), share * Math.Max(0, part.Sum(b => b.Stresses.Expense)),
         share * part.Sum(b => b.Stresses.LevelTrend)];

    /// <summary>The rate the stressed reserve is discounted at: the block's own HKRBC curve at its weighted term.</summary>
    private double LifeRate(LiabilityInput l, double matchingAdjustment, out string source)
    {
        // Matched by id regardless of case; with no match the duration is 0 and falls to the
        // default below.
        var shared = _shared.Liabilities.FirstOrDefault(x => x.Id.Equals(l.Id, StringComparison.OrdinalIgnoreCase));
        var duration = shared?.PvWeightedDuration ?? 0;
        // A non-positive or non-finite duration defaults to 10 years.
        if (duration <= 0 || !double.IsFinite(duration))
        {
            duration = 10;
        }
        var curves = new RegimeCurveSet(_run.RegimeCurves);
        var currency = HkRbcItemCatalog.NormalizeCurrency(l.Currency);
        double rate;
        // The HKRBC curve for the currency comes first, then the run's base risk-free curve, and
        // 3% when that lookup throws InvalidOperationException.
        if (curves.Curve("HKRBC", currency, "RiskFree") is { } hkrbc)
        {
            rate = hkrbc(duration);
            source = $"HKRBC risk-free curve at the {duration:0.0}-year duration";
        }
        else
        {
            try
            {
                rate = new CurveSet(_run.Curves, false).Rate(_run.Regime, l.Currency, CurveType.RFR, CurveScenario.Base, duration);
                source = $"the run's risk-free curve at the {duration:0.0}-year duration (no HKRBC curve)";
            }
            catch (InvalidOperationException)
            {
                rate = 0.03;
                source = "3.0% (no curve for the currency)";
            }
        }
        // A matching adjustment is added to the rate whatever its source; e.g. 0.0025 appears in
        // the note as 25 bp.
        if (Math.Abs(matchingAdjustment) > 1e-12)
        {
            rate += matchingAdjustment;
            source += $", plus the matching adjustment {matchingAdjustment * 10_000:0} bp";
        }
        return rate;
    }
}
