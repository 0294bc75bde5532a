/*
 * Turns the run's liabilities into LAGIC charge rows and derives the general insurance and
 * concentration figures, then lays out the capital summary rows. PrepareLiabilities fills
 * _out.Liabilities and _liabilityInputs, and CalculateGeneralInsurance reads both, so
 * PrepareLiabilities must run first. CalculateGeneralInsurance then prices each general-class row,
 * groups the rows into class rows, and writes outstanding claims and premiums liability totals
 * into S and the company fund. CalculateInsuranceConcentration either takes an entered charge or
 * takes the largest of four requirements. BuildComponents only reads S, _out.Stresses,
 * _out.Classes, _out.Concentrations and _out.Funds, so it belongs after the calculations that fill
 * them.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;
using static MimeNo.Engine.Canada.CanadaCommon;

namespace MimeNo.Engine.Australia;

internal sealed partial class LagicCalculation
{
    /// <summary>
    /// Emits the component rows in display order: the insurance risk rows (life or general branch),
    /// then the asset risk rows, then the prescribed capital amount rows. Subtotal and
    /// diversification rows come from S, so their values are only as current as the S fields when
    /// this runs.
    /// </summary>
    private void BuildComponents()
    {
        // Sums the charges of stress rows with this exact name that are flagged UsedInAggregation;
        // a name with no such rows gives 0.
        double Used(string stress) => _out.Stresses.Where(x => x.Stress == stress && x.UsedInAggregation).Sum(x => x.Charge);
        if (IsLife)
        {
            ComponentRow("MortalityFuture", "Insurance risk charge", "Mortality — future", S.LifeMortalityFuture, "LPS 115; Appointed Actuary stress (model assumption unless overridden)");
            ComponentRow("MortalityRandom", "Insurance risk charge", "Mortality — random", S.LifeMortalityRandom, "First 12 months");
            ComponentRow("MorbidityFuture", "Insurance risk charge", "Morbidity — future", S.LifeMorbidityFuture);
            ComponentRow("MorbidityRandom", "Insurance risk charge", "Morbidity — random", S.LifeMorbidityRandom);
            ComponentRow("Event", "Insurance risk charge", "Event (pandemic)", S.LifeEvent, "+0.5 per thousand for two years");
            ComponentRow("Longevity", "Insurance risk charge", "Longevity", S.LifeLongevity, "Mortality −20%");
            var singles = S.LifeMortalityFuture + S.LifeMortalityRandom + S.LifeMorbidityFuture + S.LifeMorbidityRandom + S.LifeEvent + S.LifeLongevity;
            // Diversification is shown as a negative: the six single stresses 100 and a combined
            // figure of 70 give a row of -30.
            ComponentRow("LifeDiversification", "Insurance risk charge", "Diversification of the six stresses", -(singles - S.LifeCombinedStresses), "LPS 115 correlation matrix, fund by fund");
            ComponentRow("Lapse", "Insurance risk charge", "Lapse", S.LifeLapse, "The direction that raises the liability, block by block");
            ComponentRow("Expense", "Insurance risk charge", "Servicing expense (+10%)", S.LifeExpense);
            ComponentRow("InsuranceRisk", "Insurance risk charge", "Insurance risk charge", S.InsuranceRiskCharge);
        }
        else
        {
            // The note counts the outstanding claims class rows built by
            // CalculateGeneralInsurance.
            ComponentRow("OutstandingClaims", "Insurance risk charge", "Outstanding claims risk charge", S.OutstandingClaimsRiskCharge, $"{_out.Classes.Count(x => x.Component == "Outstanding claims")} class row(s), GPS 115 Attachment A");
            ComponentRow("PremiumsLiability", "Insurance risk charge", "Premiums liability risk charge", S.PremiumsLiabilityRiskCharge, "Including the material net written premium");
            ComponentRow("InsuranceRisk", "Insurance risk charge", "Insurance risk charge", S.InsuranceRiskCharge);
            ComponentRow("NaturalPerilVertical", "Insurance concentration risk charge", "Natural perils vertical requirement", S.NaturalPerilVertical);
            ComponentRow("NaturalPerilHorizontal", "Insurance concentration risk charge", "Natural perils horizontal requirement", S.NaturalPerilHorizontal);
            ComponentRow("OtherAccumulations", "Insurance concentration risk charge", "Other accumulations vertical requirement", S.OtherAccumulationsVertical);
            // The LMI row appears only when _lmi is set; the other concentration rows are shown
            // even when zero.
            if (_lmi)
                ComponentRow("LmiConcentration", "Insurance concentration risk charge", "Lenders mortgage insurer concentration risk charge", S.LmiConcentrationRiskCharge);
            ComponentRow("InsuranceConcentration", "Insurance concentration risk charge", "Insurance concentration risk charge", S.InsuranceConcentrationRiskCharge, S.InsuranceConcentrationSource);
        }

        var assetTotal = 0.0;
        // Walks every asset stress name plus "Default". Each row id keeps only the letters of the
        // name, so a name like "Equity (listed)" becomes "StressEquitylisted".
        foreach (var name in LagicFactors.StressNames.Append("Default"))
        {
            var charge = Used(name);
            // Running undiversified total, used by the diversification row after the loop.
            assetTotal += charge;
            // Collects the distinct non-empty directions of the aggregated rows for the note; an
            // empty list leaves the note blank.
            var directions = _out.Stresses.Where(x => x.Stress == name && x.UsedInAggregation && x.Direction.Length > 0).Select(x => x.Direction).Distinct().ToList();
            ComponentRow("Stress" + new string(name.Where(char.IsLetter).ToArray()), "Asset risk charge", name, charge,
                directions.Count > 0 ? "Direction used: " + string.Join(" / ", directions) : string.Empty);
        }
        // Diversification is the aggregated figure less the plain sum: stresses summing to 50
        // against an aggregate of 40 give -10.
        ComponentRow("AssetDiversification", "Asset risk charge", "Diversification", -(assetTotal - S.AssetRiskBeforeTax), "Correlation matrix, terms floored at zero; default added in full");
        ComponentRow("AssetRiskBeforeTax", "Asset risk charge", "Aggregated risk charge component", S.AssetRiskBeforeTax, S.AssetRiskDirections);
        // The tax benefit is shown as a deduction. The note depends only on whether the
        // DeferredTaxLiabilities item is present, not on its value.
        ComponentRow("AssetTaxBenefit", "Asset risk charge", "Less: tax benefit", -S.AssetRiskTaxBenefit,
            _inputs.Item("DeferredTaxLiabilities") is null ? "No DeferredTaxLiabilities: no tax benefit" : "Limited to the deferred tax liabilities");
        ComponentRow("AssetRisk", "Asset risk charge", "Asset risk charge", S.AssetRiskCharge, S.InterestRateCurves);

        ComponentRow("PcaInsurance", "Prescribed capital amount", "Insurance risk charge", S.InsuranceRiskCharge);
        // Only general insurers carry a concentration row in the PCA.
        if (!IsLife)
            ComponentRow("PcaConcentration", "Prescribed capital amount", "Insurance concentration risk charge", S.InsuranceConcentrationRiskCharge);
        ComponentRow("PcaAsset", "Prescribed capital amount", "Asset risk charge", S.AssetRiskCharge);
        ComponentRow("PcaAssetConcentration", "Prescribed capital amount", "Asset concentration risk charge", S.AssetConcentrationRiskCharge,
            $"{_out.Concentrations.Count(x => x.Excess > 0)} exposure(s) above their limit");
        ComponentRow("PcaOperational", "Prescribed capital amount", "Operational risk charge", S.OperationalRiskCharge);
        // The aggregation benefit is shown as a deduction, and the correlation is printed as a
        // whole percentage, so 0.5 shows as 50%.
        ComponentRow("PcaAggregation", "Prescribed capital amount", "Less: aggregation benefit", -S.AggregationBenefit, $"ρ = {S.AggregationCorrelation:P0}");
        if (IsLife)
            ComponentRow("PcaCombinedStress", "Prescribed capital amount", "Combined stress scenario adjustment", S.CombinedStressAdjustment, "LPS 110 Attachment B");
        ComponentRow("PcaBeforeFloor", "Prescribed capital amount", "PCA before the minimum", S.PcaBeforeFloor, IsLife ? $"Sum of {_out.Funds.Count} fund(s)" : string.Empty);
        // Shows the gap between the final PCA and the PCA before the minimum: 3,000,000 before the
        // minimum and a PCA of 5,000,000 give 2,000,000.
        ComponentRow("PcaFloor", "Prescribed capital amount", "Minimum adjustment", S.PrescribedCapitalAmount - S.PcaBeforeFloor, $"Minimum {S.MinimumPca:N0}");
        ComponentRow("Pca", "Prescribed capital amount", "Prescribed capital amount", S.PrescribedCapitalAmount);
        ComponentRow("SupervisoryAdjustment", "Prescribed capital amount", "Supervisory adjustment", S.SupervisoryAdjustment);
        ComponentRow("Pcr", "Prescribed capital amount", "Prescribed capital requirement", S.PrescribedCapitalRequirement);
    }

    /// <summary>
    /// Builds one charge row per run liability with its class, category, business, component, net
    /// central estimate and any reinsurer default charge. Other liabilities are then appended as
    /// not-applicable rows.
    /// </summary>
    private void PrepareLiabilities()
    {
        var bestEstimate = CanadaCommon.ById(_shared.Liabilities, x => x.Id);
        // If any asset is in the "Reinsurance asset" category, the per-liability reinsurer default
        // charge below is skipped for every liability.
        var reinsuranceAsset = _out.Assets.Any(x => x.Category == "Reinsurance asset");
        foreach (var liability in _run.Liabilities)
        {
            // line stays null when no LAGIC line exists for the liability, which is why each later
            // use is null-conditional.
            _liabilityLines.TryGetValue(liability.Id, out var line);
            // _classes must hold an entry for every liability id.
            var (cls, clsSource) = _classes[liability.Id];
            var fx = Fx(_run, liability.Currency);
            // A liability with no best-estimate entry gets a central estimate of 0.
            var central = bestEstimate.TryGetValue(liability.Id, out var v) ? v.BaseBel : 0.0;
            // Without insurance terms there is no cession, so the ceded share is 0.
            var cededShare = liability.InsuranceTerms is null ? 0.0 : LicatLiabilityModel.CededShare(liability.InsuranceTerms);
            var isGeneral = LagicItemCatalog.IsGeneralClass(cls);

            // The net central estimate removes the ceded share: 1,000 with 0.3 ceded gives 700. A
            // value entered on the line decides InflationLinked; otherwise it is true for general
            // classes and for indexed annuities.
            var row = new LagicLiabilityChargeResult
            {
                LiabilityId = liability.Id,
                Name = liability.Name,
                LiabilityClass = liability.LiabilityClass,
                Currency = liability.Currency,
                Fund = FundOf(line?.Fund),
                Class = cls,
                ClassSource = clsSource,
                BestEstimate = central,
                CededShare = cededShare,
                NetCentralEstimate = central * (1.0 - cededShare),
                InflationLinked = line?.InflationLinked ?? isGeneral || LiabilityProductModel.KindOf(liability.InsuranceTerms) == LiabilityProductModel.Kind.IndexedAnnuity
            };
            Fund(row.Fund);

            if (isGeneral)
            {
                var cat = LagicItemCatalog.NormalizeRiskCategory(line?.Category);
                var classCat = LagicItemCatalog.ClassCategory(cls);
                // The category comes from the entered LAGIC category, then from the class's own
                // category, then falls back to "B".
                row.Category = cat.Length > 0 ? cat : classCat.Length > 0 ? classCat : "B";
                if (cat.Length == 0 && classCat.Length == 0)
                {
                    row.CoverageNote = "Class Other without LAGIC_Category: Category B is assumed (the Appointed Actuary allocates Other to A, B or C).";
                    Issue("Warning", "Insurance risk", liability.Id, liability.Id + " (" + liability.Name + "): class Other without LAGIC_Category; Category B is assumed.");
                }
                var business = LagicItemCatalog.NormalizeBusiness(line?.Business);
                // Without an entered business, a reinsurer defaults to proportional reinsurance
                // and any other writer to direct.
                row.Business = business.Length > 0 ? business : _reinsurer ? "Proportional reinsurance" : "Direct";
                var component = LagicItemCatalog.NormalizeComponent(line?.Component);
                if (component.Length == 0)
                {
                    var arche = (liability.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
                    var text = (liability.Name + " " + liability.LiabilityClass).ToLowerInvariant();
                    // Without an entered component, the archetype or the words "premium",
                    // "unexpired" or "unearned" in the lowercased name and class give "Premiums
                    // liability"; for example "Unearned premium reserve" matches. Anything else is
                    // treated as outstanding claims.
                    component = arche.Equals("Non-life premium provision", StringComparison.OrdinalIgnoreCase) || text.Contains("premium") || text.Contains("unexpired") || text.Contains("unearned")
                        ? "Premiums liability" : "Outstanding claims";
                }
                row.Component = component;
            }

            // Reinsurer default on the ceded share when the assets hold no reinsurance asset.
            if (cededShare > 0 && central > 0 && !reinsuranceAsset)
            {
                // Reinsurer grade used for both default factor lookups below.
                var grade = ReinsurerGrade();
                // Life companies ignore the non-APRA share. For general insurers the entered share
                // is clamped to the range 0 to 1.
                var ratedShare = IsLife ? 0.0 : Math.Clamp(_inputs.Item("NonApraReinsurerShare") ?? 0, 0, 1);
                // Blends the two default factors by the rated share: a share of 0.2 with factors
                // 0.05 and 0.10 gives 0.8 × 0.05 + 0.2 × 0.10 = 0.06.
                var factor = (1 - ratedShare) * LagicFactors.Default(_book, IsLife, grade, false).Value +
                             (ratedShare > 0 ? ratedShare * LagicFactors.Default(_book, IsLife, grade, true).Value : 0);
                // The exposure is the ceded part of the central estimate, so 1,000 at 0.3 ceded
                // gives 300 and a charge of 18 at 0.06.
                row.ReinsuranceAsset = central * cededShare;
                row.ReinsuranceDefaultFactor = factor;
                row.ReinsuranceDefaultCharge = row.ReinsuranceAsset * factor;
            }

            // Exactly one of these statuses applies: excluded classes first, then a general class
            // in a life company, then a life class in a general insurer. Only the two mismatches
            // raise a warning.
            if (cls == "Excluded — no insurance risk")
            {
                row.Status = "Not applicable";
                row.CoverageNote = "No LAGIC insurance risk (LAGIC_Class excluded).";
            }
            else if (IsLife && isGeneral)
            {
                row.Status = "Partial";
                row.CoverageNote = "A general insurance class in a life company: no LPS 115 insurance risk is measured for this block.";
                Issue("Warning", "Insurance risk", liability.Id, $"{liability.Id} ({liability.Name}): general class {cls} in a life company; no insurance risk charge.");
            }
            else if (!IsLife && LagicItemCatalog.IsLifeClass(cls))
            {
                row.Status = "Partial";
                row.CoverageNote = "A life class in a general insurer: no GPS 115 insurance risk is measured for this block.";
                Issue("Warning", "Insurance risk", liability.Id, $"{liability.Id} ({liability.Name}): life class {cls} in a general insurer; no insurance risk charge.");
            }

            // Keeps the input so CalculateGeneralInsurance can find it by id; a duplicate id keeps
            // the last liability.
            _liabilityInputs[liability.Id] = liability;
            _out.Liabilities.Add(row);
        }

        // Other liabilities carry no class, cession or risk charge. Their amount is converted with
        // the run's FX rate and booked to the default fund.
        foreach (var other in _run.OtherLiabilities)
        {
            _out.Liabilities.Add(new LagicLiabilityChargeResult
            {
                LiabilityId = other.Id,
                Name = other.Name,
                LiabilityKind = "Other liability",
                LiabilityClass = other.Category,
                Currency = other.Currency,
                Fund = DefaultFund,
                Class = string.Empty,
                ClassSource = "Other liability",
                BestEstimate = other.Amount * Fx(_run, other.Currency),
                NetCentralEstimate = other.Amount * Fx(_run, other.Currency),
                Status = "Not applicable",
                CoverageNote = "Other liability: no insurance risk; in the interest rate, inflation and currency stresses."
            });
        }
    }

    /// <summary>
    /// Prices each general-class row as (net central estimate + risk margin + MNWP) × capital
    /// factor. The rows are then grouped into the class rows whose sums give the outstanding claims
    /// and premiums liability charges.
    /// </summary>
    private void CalculateGeneralInsurance()
    {
        // GPS 340 insurance risk fields.
        var general = _out.Liabilities.Where(x => LagicItemCatalog.IsGeneralClass(x.Class)).ToList();
        // A company-wide risk margin rate, used only for rows without their own margin; it may be
        // absent.
        var companyRiskMarginRate = _inputs.Item("RiskMarginRate");
        var missingMargins = 0;
        foreach (var row in general)
        {
            var liability = _liabilityInputs[row.LiabilityId];
            _liabilityLines.TryGetValue(liability.Id, out var line);
            var fx = Fx(_run, liability.Currency);
            // A negative net central estimate is floored at 0 before margins and charges.
            var net = Math.Max(0, row.NetCentralEstimate);
            // A finite per-line margin, converted with the FX rate, comes first. Otherwise the
            // company rate applies to the net central estimate, so 0.1 on 700 gives 70. With
            // neither, the margin is 0 and the block is counted for the later notice.
            if (line?.RiskMargin is { } perRisk && double.IsFinite(perRisk))
            {
                row.RiskMargin = perRisk * fx;
                row.RiskMarginSource = "Liabilities tab, LAGIC_RiskMargin";
            }
            else if (companyRiskMarginRate is { } rate)
            {
                row.RiskMargin = net * rate;
                row.RiskMarginSource = $"RiskMarginRate {rate:P1} × the net central estimate";
            }
            else
            {
                row.RiskMargin = 0;
                row.RiskMarginSource = "No risk margin entered (LAGIC_RiskMargin or RiskMarginRate)";
                missingMargins++;
            }
            // MNWP is taken only on premiums liability rows, with negatives floored at 0. A
            // non-zero value on any other row is only noted, not used.
            if (row.Component == "Premiums liability" && line?.Mnwp is { } d && double.IsFinite(d))
                row.Mnwp = Math.Max(0, d) * fx;
            else if (line?.Mnwp is { } ignored && double.IsFinite(ignored) && ignored != 0)
                row.CoverageNote = (row.CoverageNote + " LAGIC_Mnwp is ignored on an outstanding claims row.").Trim();

            // A net of 700, a margin of 70 and an MNWP of 30 give 800; a factor of 0.15 then gives
            // a charge of 120.
            row.NetLiability = net + row.RiskMargin + row.Mnwp;
            row.CapitalFactor = LagicFactors.GeneralCapitalFactor(_book, row.Category, row.Business, row.Component).Value;
            row.InsuranceRiskCharge = row.NetLiability * row.CapitalFactor!.Value;
            // The computation is written in front of any note already on the row, such as the
            // category or MNWP remarks.
            row.CoverageNote = ($"{row.Component}, category {row.Category}, {row.Business.ToLowerInvariant()}: ({net:N0} central estimate + {row.RiskMargin:N0} risk margin" +
                (row.Mnwp > 0 ? $" + {row.Mnwp:N0} MNWP" : string.Empty) + $") × {row.CapitalFactor:P1}. " + row.CoverageNote).Trim();
            var terms = liability.InsuranceTerms;
            // Non-proportional treaties get an extra note, since only the proportional ceded share
            // was removed from the central estimate.
            if (terms != null && LicatLiabilityModel.NonProportionalTreaty(terms))
                row.CoverageNote += " " + terms.ReinsuranceTreatyType + ": non-proportional cover is not deducted (enter the net liability through the shared valuation).";
        }
        if (missingMargins > 0)
            Issue("Information", "Insurance risk", string.Empty, $"{missingMargins} general insurance block(s) without a risk margin: the GPS 340 liabilities are the central estimate only (enter LAGIC_RiskMargin or RiskMarginRate).");

        // Class rows (the GPS 115 class construct).
        var order = 0;
        // Rows sharing class, category, business and component form one class row. Outstanding
        // claims come first, then category, then the business's position in the catalog list, then
        // class; a business missing from the catalog gets index -1 and sorts first.
        foreach (var g in general.GroupBy(x => (x.Class, x.Category, x.Business, x.Component))
                     .OrderBy(x => x.Key.Component == "Outstanding claims" ? 0 : 1).ThenBy(x => x.Key.Category)
                     .ThenBy(x => LagicItemCatalog.Businesses.ToList().IndexOf(x.Key.Business)).ThenBy(x => x.Key.Class))
        {
            var members = g.ToList();
            // Each class charge is floored at 0 after summing its blocks.
            var charge = Math.Max(0, members.Sum(x => x.InsuranceRiskCharge));
            // NetLiability excludes MNWP, which is reported separately. The factor is taken from
            // the first member, which matches the others because the factor depends only on the
            // grouping key.
            _out.Classes.Add(new LagicClassResult
            {
                Order = ++order,
                Class = g.Key.Class,
                Category = g.Key.Category,
                Business = g.Key.Business,
                Component = g.Key.Component,
                NetLiability = members.Sum(x => x.NetLiability - x.Mnwp),
                Mnwp = members.Sum(x => x.Mnwp),
                Factor = members[0].CapitalFactor ?? 0,
                Charge = charge,
                Blocks = members.Count
            });
        }
        // These totals use the floored class charges, not the raw row charges.
        S.OutstandingClaimsRiskCharge = _out.Classes.Where(x => x.Component == "Outstanding claims").Sum(x => x.Charge);
        S.PremiumsLiabilityRiskCharge = _out.Classes.Where(x => x.Component == "Premiums liability").Sum(x => x.Charge);
        // Risk margins are summed over the general rows, including any zero margins.
        S.RiskMargins = general.Sum(x => x.RiskMargin);

        // The general insurance risk charge is booked to the company fund only, replacing any
        // earlier value there.
        Fund("Company").InsuranceRiskCharge = S.OutstandingClaimsRiskCharge + S.PremiumsLiabilityRiskCharge;
    }

    /// <summary>GPS 116: the insurance concentration risk charge, the largest of the natural perils vertical and
    /// horizontal requirements, the other accumulations vertical requirement and the LMI concentration risk charge,
    /// from the LAGIC tab items; an entered charge replaces them. Booked to the company fund.</summary>
    private void CalculateInsuranceConcentration()
    {
        // An entered charge, floored at 0, replaces every computed requirement, and the
        // requirement fields are then left as they are.
        if (_inputs.Item("InsuranceConcentrationRiskCharge") is { } entered)
        {
            S.InsuranceConcentrationRiskCharge = Math.Max(0, entered);
            S.InsuranceConcentrationSource = "LAGIC tab, InsuranceConcentrationRiskCharge";
        }
        else
        {
            // True when any of the given items is present, so one entered key is enough to compute
            // that requirement.
            bool Has(params string[] keys) => keys.Any(x => _inputs.Item(x) is not null);
            // The vertical requirement: the larger of the PML net of its recoveries and the net
            // whole-of-portfolio loss, less the inwards reinstatement premiums, plus the cost of
            // reinstating the cover.
            if (Has("NaturalPerilPml", "NetWholeOfPortfolioLoss"))
                S.NaturalPerilVertical = Math.Max(0, Math.Max(Item("NaturalPerilPml") - Item("NaturalPerilRecoveries"), Item("NetWholeOfPortfolioLoss"))
                    - Item("NaturalPerilReinstatementPremiums") + Item("NaturalPerilReinstatementCost"));
            // The horizontal requirement: the larger of three 1-in-10-year and four 1-in-6-year
            // events net of recoveries, with reinstatement, less the premiums liability allowance.
            if (Has("H3EventLoss", "H4EventLoss"))
            {
                // Each horizontal figure is the event-count factor times the event loss, less
                // recoveries, plus the reinstatement cost.
                double h3 = LagicFactors.HorizontalH3Events(_book).Value * Item("H3EventLoss") - Item("H3Recoveries") + Item("H3ReinstatementCost");
                double h4 = LagicFactors.HorizontalH4Events(_book).Value * Item("H4EventLoss") - Item("H4Recoveries") + Item("H4ReinstatementCost");
                // The larger scenario less the premiums liability offset, floored at 0.
                S.NaturalPerilHorizontal = Math.Max(0, Math.Max(h3, h4) - Item("PremiumsLiabilityOffset"));
            }
            // The other accumulations requirement is computed when any of its three items is
            // present, and is floored at 0.
            if (Has("OtherAccumulationPml", "OtherAccumulationRecoveries", "OtherAccumulationReinstatementCost"))
                S.OtherAccumulationsVertical = Math.Max(0, Item("OtherAccumulationPml") - Item("OtherAccumulationRecoveries") + Item("OtherAccumulationReinstatementCost"));
            // The LMI charge: the downturn PML less the allowable reinsurance (at most its cap of the
            // PML) and the net premiums liability, at least the floor share of the PML.
            if (Item("LmiPml") is var pml && pml > 0)
            {
                // Allowable reinsurance is the non-negative entered cover capped at the cap share
                // of the PML: a PML of 100, a cap of 0.6 and cover of 80 allow 60.
                double allowable = Math.Min(Math.Max(0, Item("LmiReinsurance")), LagicFactors.LmiReinsuranceCap(_book).Value * pml);
                // Continuing the example, a premiums liability deduction of 10 leaves 30; with a
                // floor share of 0.25 the floor is 25, so the charge is 30.
                S.LmiConcentrationRiskCharge = Math.Max(pml - allowable - Math.Max(0, Item("LmiPremiumsLiabilityDeduction")), LagicFactors.LmiFloor(_book).Value * pml);
            }
            var requirements = new[]
            {
                ("natural perils vertical requirement", S.NaturalPerilVertical), ("natural perils horizontal requirement", S.NaturalPerilHorizontal),
                ("other accumulations vertical requirement", S.OtherAccumulationsVertical), ("LMI concentration risk charge", S.LmiConcentrationRiskCharge)
            };
            // MaxBy returns the first entry on a tie, so equal requirements are credited to the
            // earlier-listed one.
            var largest = requirements.MaxBy(x => x.Item2);
            S.InsuranceConcentrationRiskCharge = Math.Max(0, largest.Item2);
            // Any zero result takes the second text, including when items were entered but netted
            // to 0.
            S.InsuranceConcentrationSource = S.InsuranceConcentrationRiskCharge > 0
                ? $"GPS 116: the largest requirement, the {largest.Item1}"
                : "No GPS 116 items on the LAGIC tab: 0";
        }
        // Both branches book the final charge to the company fund.
        Fund("Company").InsuranceConcentrationRiskCharge = S.InsuranceConcentrationRiskCharge;
    }
}
