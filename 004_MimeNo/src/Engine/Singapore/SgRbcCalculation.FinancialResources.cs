/*
 * Works out SGRBC financial resources for each insurance fund and for the company, writing them
 * into the fund rows of _out.Funds and into the summary S. It builds the fund rows and orders them
 * by the adjusted fund catalog. It then spreads the non-guaranteed benefit and negative reserve
 * allowances over the funds and sets reinsurance adjustments, scaled down by any collateral, and
 * financial-resource deductions per fund. From these it computes each fund's surplus and solvency
 * ratio, then the company tiers over the funds in the company TRR. It ends by checking the
 * surpluses against the shared net assets and recording the capital steps. It reads fund.Trr,
 * fund.C1 and _concentrationByFund, so those must be filled before this runs.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

// Financial resources (regulations 18 and 20): per insurance fund and for the company. The
// per-fund surplus is computed from the asset, policy liability, other liability, derivative
// and SFT rows; the company total is reconciled to the net assets of the shared valuation.
internal sealed partial class SgRbcCalculation
{
    private void CalculateFinancialResources()
    {
        double netAssets = CanadaCommon.NetAssets(_shared.Summary);
        // Rows of kind "Other liability" are left out here and counted instead among a fund's
        // other liabilities further down.
        var liabInScope = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability").ToList();
        // This asset-row total is used only in ReinsurersShareAdded and in the step text, not in
        // any fund's assets.
        double reinsurance = _out.Assets.Where(x => x.Category == "Reinsurers' share of policy liabilities").Sum(x => x.BalanceSheetValue);
        // A missing ceded share counts as zero; for example, a best estimate of 1,000 with a ceded
        // share of 0.3 adds 300.
        double impliedReinsurance = liabInScope.Sum(x => x.BestEstimate * (x.CededShare ?? 0d));
        double pad = liabInScope.Sum(x => x.Pad);
        // Only general-business premium liability rows count: policy liability less net best
        // estimate less PAD, so 500 − 380 − 40 gives 80.
        double premiumExcess = liabInScope.Where(x => x.Business == "General" && x.Component == "Premium liability").Sum(x => x.PolicyLiability - x.NetBestEstimate - x.Pad);
        double valuationAdjustment = Item("ValuationAdjustment");

        string mainAdjusted = SgRbcItemCatalog.AdjustedFundOf(_mainFund);

        var derivativesById = CanadaCommon.ById(_shared.Derivatives, x => x.Id);
        var sftsById = CanadaCommon.ById(_shared.SecuritiesFinancingTransactions, x => x.Id);

        // Fund rows: each fund of the asset and liability rows, in the order of the adjusted funds
        foreach (string fund in _out.Assets.Select(x => x.Fund).Concat(_out.Liabilities.Select(x => x.Fund)).Distinct(StringComparer.Ordinal))
        {
            // Rows already in _out.Funds are kept as they are, so their C1 and Trr values survive;
            // only funds not yet present get a new row.
            if (!_out.Funds.Any(x => x.Fund == fund))
            {
                _out.Funds.Add(new SgRbcFundResult
                {
                    Fund = fund,
                    IsParticipating = SgRbcItemCatalog.IsParticipatingAdjustedFund(fund),
                    InCompanyTrr = fund != "Outside the insurance funds" || Incorporated,
                });
            }
        }
        // Funds are ordered by their position in SgRbcItemCatalog.AdjustedFunds. A fund missing
        // from the catalog has index −1 and so sorts ahead of all catalog funds.
        _out.Funds.Sort((a, b) => SgRbcItemCatalog.AdjustedFunds.ToList().IndexOf(a.Fund).CompareTo(SgRbcItemCatalog.AdjustedFunds.ToList().IndexOf(b.Fund)));
        // Order is 1-based and follows the sorted sequence.
        for (int i = 0; i < _out.Funds.Count; i++) { _out.Funds[i].Order = i + 1; }

        // The allowance for non-guaranteed benefits of each fund with participating life
        // liabilities (Appendix 5E B); an entered total is spread in proportion.
        var ngbByFund = new Dictionary<string, double>(StringComparer.Ordinal);
        // Rows are selected by a participating InsuranceFund and life business but grouped by the
        // adjusted Fund, so several insurance funds can feed one allowance.
        foreach (var fundGroup in liabInScope.Where(x => SgRbcItemCatalog.IsParticipatingFund(x.InsuranceFund) && x.Business == "Life").GroupBy(x => x.Fund))
        {
            double participating = fundGroup.Sum(x => x.PolicyLiability);
            // With no minimum condition liability, the row falls back to its policy liability and
            // adds nothing to the difference; its PAD is also not added to the allowable amount on
            // the next line.
            double minimum = fundGroup.Sum(x => x.MinimumConditionLiability ?? x.PolicyLiability);
            double allowable = fundGroup.Sum(x => x.NonGuaranteedBenefits + (x.MinimumConditionLiability is null ? 0d : x.Pad));
            // The allowance is the smaller of the two amounts, floored at zero. With participating
            // 1,000, minimum 900 and allowable 60 it is 60; with allowable 150 it is 100.
            ngbByFund[fundGroup.Key] = Math.Max(0d, Math.Min(participating - minimum, allowable));
        }
        // An entered total replaces the computed one and is shared out in proportion to the
        // computed amounts. With computed A 60 and B 40 and an input of 200, A gets 120 and B gets
        // 80. A negative input is floored to zero.
        if (_inputs.Item("NonGuaranteedBenefitsAllowance") is { } ngbInput)
        {
            double ngb = ngbInput;
            double computed = ngbByFund.Values.Sum();
            var participating = ngbByFund.Keys.ToList();
            if (computed > 1e-9)
            {
                foreach (var fund in participating) { ngbByFund[fund] = Math.Max(0d, ngb) * ngbByFund[fund] / computed; }
            }
            else
            {
                ngbByFund.Clear();
                // With nothing computed to weight by, the whole entered amount goes to the fund of
                // the first participating liability row, or to "SIF-Par" when there is none.
                string fund = liabInScope.FirstOrDefault(x => SgRbcItemCatalog.IsParticipatingFund(x.InsuranceFund))?.Fund ?? "SIF-Par";
                ngbByFund[fund] = Math.Max(0d, ngb);
            }
        }

        // Negative reserve allowances are summed per fund over all in-scope liabilities. An
        // entered total is spread the same way, and the fallback goes to the main adjusted fund.
        var negativeByFund = liabInScope.GroupBy(x => x.Fund).ToDictionary(g => g.Key, g => g.Sum(x => x.NegativeReserveAllowance), StringComparer.Ordinal);
        if (_inputs.Item("NegativeReserveAllowance") is { } negativeInput)
        {
            double negative = negativeInput;
            double computed = negativeByFund.Values.Sum();
            var funds = negativeByFund.Keys.ToList();
            if (computed > 1e-9)
            {
                foreach (var fund in funds) { negativeByFund[fund] = Math.Max(0d, negative) * negativeByFund[fund] / computed; }
            }
            else
            {
                negativeByFund.Clear();
                negativeByFund[mainAdjusted] = Math.Max(0d, negative);
            }
        }

        // The reinsurance and financial-resource adjustments: caller totals or the workbook rows
        var reinsuranceByFund = new Dictionary<string, double>(StringComparer.Ordinal);
        var cededByFund = new Dictionary<string, double>(StringComparer.Ordinal);
        // The reinsurance adjustment comes either from the Assets rows of reinsurers' share or
        // from the reinsurers' share on the liability rows, never from both. In both cases the
        // `!.Value` throws when no default factor exists for the class.
        if (_reinsurersShareRows)
        {
            foreach (var row in _out.Assets.Where(x => x.Category == "Reinsurers' share of policy liabilities" && x.BalanceSheetValue > 0d))
            {
                double factor = SgRbcFactors.DefaultFactor(_book, row.CounterpartyClass)!.Value;
                // The charge is capped at the balance itself. A balance of 200 at 8% gives 16, and
                // any factor above 100% gives 200.
                reinsuranceByFund[row.Fund] = reinsuranceByFund.GetValueOrDefault(row.Fund) + Math.Min(row.BalanceSheetValue * factor, row.BalanceSheetValue);
                cededByFund[row.Fund] = cededByFund.GetValueOrDefault(row.Fund) + row.BalanceSheetValue;
                Note(row, $"Reinsurance adjustment: {factor:P2} for {SgRbcItemCatalog.ClassDisplay(row.CounterpartyClass)} (Appendix 5E paragraph 8).");
            }
        }
        else
        {
            foreach (var liabilityItem in liabInScope.Where(x => x.ReinsurersShare > 0d))
            {
                // On this path the factor and adjustment are also stored on each liability row,
                // which lets the collateral step rescale them.
                liabilityItem.ReinsuranceFactor = SgRbcFactors.DefaultFactor(_book, liabilityItem.ReinsurerClass)!.Value;
                liabilityItem.ReinsuranceAdjustment = Math.Min(liabilityItem.ReinsurersShare * liabilityItem.ReinsuranceFactor!.Value, liabilityItem.ReinsurersShare);
                reinsuranceByFund[liabilityItem.Fund] = reinsuranceByFund.GetValueOrDefault(liabilityItem.Fund) + liabilityItem.ReinsuranceAdjustment;
                cededByFund[liabilityItem.Fund] = cededByFund.GetValueOrDefault(liabilityItem.Fund) + liabilityItem.ReinsurersShare;
            }
        }
        // Collateral held against the reinsurers' share reduces the reinsurance adjustments
        // of the funds (and of the liability rows) proportionally.
        if (_inputs.Item("ReinsuranceCollateral") is { } collateral && collateral > 0d)
        {
            // The scale is 1 − collateral / ceded, floored at zero. With 500 ceded and 100 of
            // collateral every adjustment is multiplied by 0.8, and collateral at or above the
            // ceded total removes them.
            double cededTotal = cededByFund.Values.Sum();
            double collateralized = reinsuranceByFund.Values.Sum();
            // This guard avoids dividing by a zero ceded total and skips scaling when there is no
            // adjustment to reduce.
            if (cededTotal > 1e-9 && collateralized > 1e-9)
            {
                double scale = Math.Max(0d, 1d - (collateral / cededTotal));
                foreach (string fund in reinsuranceByFund.Keys.ToList())
                {
                    reinsuranceByFund[fund] *= scale;
                }
                // Only the liability-row path has per-row adjustments to scale; the asset-row path
                // keeps its figures in the fund dictionary only.
                if (!_reinsurersShareRows)
                {
                    foreach (var liabilityItem in liabInScope.Where(x => x.ReinsurersShare > 0d))
                    {
                        liabilityItem.ReinsuranceAdjustment *= scale;
                    }
                }
            }
        }
        var financialByFund = _out.Assets.GroupBy(x => x.Fund).ToDictionary(g => g.Key, g => g.Sum(x => x.FinancialResourceDeduction), StringComparer.Ordinal);
        // Each residual item is floored at zero, but OtherFinancialResourceAdjustments is taken as
        // entered, so it can lower the total.
        double assetsOfFunds = ResidualValue("DeferredTaxAssets") + ResidualValue("IntangibleAssets") + ResidualValue("ChargedAssets") + ResidualValue("CreditEnhancementSecurities") + ResidualValue("RelatedCorporationEquity") + Item("OtherFinancialResourceAdjustments");

        // Contingency reserves: the prescribed share, at most that share of the adjusted fund's C1
        double contingency = 0d;
        if (_inputs.Item("ContingencyReserves") is { } contingencyInput && contingencyInput > 0d)
        {
            double share = SgRbcFactors.ContingencyReserveShare(_book)!.Value;
            // The cap uses the C1 of the main adjusted fund's row, falling back to the company C1
            // when that fund has no row.
            double adjustedC1 = _out.Funds.FirstOrDefault(x => x.Fund == mainAdjusted)?.C1 ?? S.C1;
            // With a share of 0.5, an input of 100 and an adjusted C1 of 80, the reserve counted
            // is min(50, 40) = 40.
            contingency = Math.Min(share * contingencyInput, share * adjustedC1);
        }
        // All company-level deductions land on the main adjusted fund, reduced by the contingency
        // reserves.
        financialByFund[mainAdjusted] = financialByFund.GetValueOrDefault(mainAdjusted) + assetsOfFunds - contingency;

        foreach (var fund in _out.Funds)
        {
            // Reinsurers' share rows are left out because the policy liabilities are taken net of
            // reinsurance. Derivatives with a positive market value count as assets, and those
            // with a negative value count on the next lines as other liabilities.
            double year = _out.Assets.Where(x => x.Fund == fund.Fund && x.Category != "Reinsurers' share of policy liabilities").Sum(x => x.BalanceSheetValue)
                + _out.Derivatives.Where(x => x.Fund == fund.Fund).Sum(x => Math.Max(0d, x.MarketValue))
                + _out.SecuritiesFinancingTransactions.Where(x => x.Fund == fund.Fund).Sum(x => x.AssetValue);
            double policy = liabInScope.Where(x => x.Fund == fund.Fund).Sum(x => x.PolicyLiability);
            double other = _out.Liabilities.Where(x => x.LiabilityKind == "Other liability" && x.Fund == fund.Fund).Sum(x => x.PolicyLiability)
                + _out.Derivatives.Where(x => x.Fund == fund.Fund).Sum(x => Math.Max(0d, -x.MarketValue))
                + _out.SecuritiesFinancingTransactions.Where(x => x.Fund == fund.Fund).Sum(x => x.LiabilityValue);
            fund.Assets = year;
            fund.PolicyLiabilities = policy;
            fund.OtherLiabilities = other;
            // Only the main adjusted fund bears the valuation adjustment item; the curve valuation
            // adjustment is not taken off any fund.
            fund.Surplus = year - policy - other - (fund.Fund == mainAdjusted ? valuationAdjustment : 0d);
            fund.RegulatoryAdjustment = ngbByFund.GetValueOrDefault(fund.Fund) + negativeByFund.GetValueOrDefault(fund.Fund);
            fund.ReinsuranceAdjustment = reinsuranceByFund.GetValueOrDefault(fund.Fund);
            fund.FinancialResourceAdjustment = financialByFund.GetValueOrDefault(fund.Fund);
            fund.AssetConcentrationAdjustment = _concentrationByFund.GetValueOrDefault(fund.Fund);

            // The fund outside the insurance funds keeps its surplus and adjustments but has no
            // financial resources and no solvency ratio.
            if (fund.Fund == "Outside the insurance funds")
            {
                fund.FinancialResources = 0d;
                fund.FundSolvencyRatio = null;
                continue;
            }
            // Participating funds add the regulatory adjustment but take off none of the
            // reinsurance, financial-resource or concentration adjustments.
            fund.FinancialResources = fund.IsParticipating
                ? fund.Surplus + fund.RegulatoryAdjustment
                : fund.Surplus + fund.RegulatoryAdjustment - fund.ReinsuranceAdjustment - fund.FinancialResourceAdjustment - fund.AssetConcentrationAdjustment;
            // With a TRR of zero or less, no ratio is computed and MeetsPcr and MeetsMcr are not
            // set for the fund.
            if (fund.Trr > 1e-9)
            {
                // The fund solvency ratio against 100% and against the minimum capital share.
                fund.FundSolvencyRatio = fund.FinancialResources / fund.Trr;
                // The small tolerance lets a ratio that is 100% apart from rounding still meet the
                // requirement.
                fund.MeetsPcr = fund.FundSolvencyRatio.Value >= 0.999999999999;
                fund.MeetsMcr = fund.FundSolvencyRatio.Value >= SgRbcFactors.MinimumCapitalShare(_book)!.Value - 1e-12;
            }
            // A surplus only just below zero within the tolerance raises no warning.
            if (fund.Surplus < -1e-9)
            {
                Issue("Warning", "Fund solvency", fund.Fund, $"{fund.Fund}: the assets are below the liabilities by {-fund.Surplus:N0} (the fund solvency requirement of regulation 4(1), 2.2.4). Check SGRBC_Fund on the Assets and Other Liabilities rows.");
            }
        }

        // The company: insurance funds plus the capital outside them (incorporated in Singapore)
        var insuranceFunds = _out.Funds.Where(x => x.InCompanyTrr).ToList();
        // Only funds outside the company TRR add to this figure, so it is non-zero only for the
        // outside fund of an insurer not incorporated in Singapore.
        double outsideFunds = _out.Funds.Where(x => !x.InCompanyTrr).Sum(x => x.Surplus);

        S.NetAssets = netAssets;
        double compositeShortfall = _shared.Summary.ReinsuranceRecoverables;
        // The reinsurers' share implied by the liability rows, less the shared recoverables and
        // the Assets rows of reinsurers' share.
        S.ReinsurersShareAdded = impliedReinsurance - compositeShortfall - reinsurance;
        S.Pad = pad;
        S.PremiumLiabilityExcess = premiumExcess;
        // The summary figure includes the curve valuation adjustment, unlike the fund surplus on
        // the main adjusted fund.
        S.ValuationAdjustment = valuationAdjustment + _curveValuationAdjustment;
        S.SurplusBeforeAdjustments = insuranceFunds.Sum(x => x.Surplus);
        S.AdditionalTier1 = ResidualValue("AdditionalTier1Instruments");
        double tier2Raw = ResidualValue("Tier2Instruments");
        // Tier 2 is zero unless the insurer is incorporated; an entered amount in that case is
        // reported as information instead.
        S.Tier2 = Incorporated ? tier2Raw : 0d;
        if (!Incorporated && tier2Raw > 0d)
        {
            Issue("Information", "Financial resources", string.Empty, "Tier2Instruments is entered but IncorporatedInSingapore is FALSE: Tier 2 counts only for an insurer incorporated in Singapore (5.1(b)(ii)).");
        }
        S.ReinsuranceAdjustment = insuranceFunds.Sum(x => x.ReinsuranceAdjustment);
        S.FinancialResourceAdjustment = insuranceFunds.Sum(x => x.FinancialResourceAdjustment);
        S.AssetConcentrationAdjustment = insuranceFunds.Sum(x => x.AssetConcentrationAdjustment);
        // The company allowances add the shares that the insurance funds' rows carry.
        S.NonGuaranteedBenefitsAllowance = insuranceFunds.Sum(x => ngbByFund.GetValueOrDefault(x.Fund));
        S.NegativeReserveAllowance = insuranceFunds.Sum(x => negativeByFund.GetValueOrDefault(x.Fund));
        S.RegulatoryAdjustment = S.NonGuaranteedBenefitsAllowance + S.NegativeReserveAllowance;
        // At company level the reinsurance, financial-resource and concentration adjustments are
        // taken off for every fund in the company TRR, including participating ones.
        S.Tier1 = S.SurplusBeforeAdjustments + S.AdditionalTier1 - S.ReinsuranceAdjustment - S.FinancialResourceAdjustment - S.AssetConcentrationAdjustment;
        S.Cet1 = S.Tier1 - S.AdditionalTier1;
        // For example, Tier 1 of 800, Tier 2 of 100 and a regulatory adjustment of 50 give
        // financial resources of 950.
        S.FinancialResources = S.Tier1 + S.Tier2 + S.RegulatoryAdjustment;

        // Bridge reconciliation (the fund surpluses must return to the shared net assets)
        double impliedSurplusBridge = netAssets + S.ReinsurersShareAdded - _curveValuationAdjustment - pad - premiumExcess - valuationAdjustment - outsideFunds;
        // The tolerance is the larger of 1 and a millionth of the bridge, so a bridge of 5,000,000
        // allows a difference of 5.
        if (Math.Abs(impliedSurplusBridge - S.SurplusBeforeAdjustments) > Math.Max(1d, 1e-6 * Math.Abs(impliedSurplusBridge)))
        {
            Issue("Information", "Financial resources", string.Empty, $"The fund surpluses ({S.SurplusBeforeAdjustments:N0}) differ from the bridge of the shared net assets ({impliedSurplusBridge:N0}) by {S.SurplusBeforeAdjustments - impliedSurplusBridge:N0}.");
        }

        // The steps are recorded in display order, with deductions passed as negative amounts.
        var step = new CapitalLineScope { calculation = this };
        step.AddStep("NetAssets", "Net assets of the shared valuation", string.Empty, netAssets,
            $"Assets with the reinsurers' share of the best estimates ({compositeShortfall:N0}), less the risk-free best estimate (gross), other, derivative and financing liabilities");
        step.AddStep("ReinsurersShare", "Add: reinsurers' share less the shared one", string.Empty, S.ReinsurersShareAdded,
            _reinsurersShareRows ? $"Best estimate × ceded share ({impliedReinsurance:N0}) less the shared one ({compositeShortfall:N0}) and the Assets rows of reinsurers' share ({reinsurance:N0}); the policy liabilities are net of reinsurance (regulation 20)" : $"Best estimate × ceded share ({impliedReinsurance:N0}) less the shared one ({compositeShortfall:N0}); the policy liabilities are net of reinsurance (regulation 20)");
        // The curve step and the outside-funds step below are added only when their amounts are
        // not zero.
        if (Math.Abs(_curveValuationAdjustment) > 1e-9)
        {
            step.AddStep("PrescribedCurve", "Less: policy liabilities on the prescribed curve", string.Empty, -_curveValuationAdjustment,
                "Net best estimates on the SGRBC risk-free curve with the IP or MA less the shared values");
        }
        step.AddStep("Pad", "Less: provision for adverse deviation", string.Empty, -pad, "Regulation 20(1); general business at 75% sufficiency (regulation 19)");
        step.AddStep("PremiumLiability", "Less: premium liabilities above the URR", string.Empty, -premiumExcess, "Unearned premium reserve above the unexpired risk reserve (regulation 19(1)(a))");
        step.AddStep("ValuationAdjustment", "Less: valuation adjustment", string.Empty, -valuationAdjustment, "SGRBC tab, Items, ValuationAdjustment");
        if (Math.Abs(outsideFunds) > 1e-9)
        {
            step.AddStep("OutsideFunds", "Less: outside the insurance funds (not counted)", string.Empty, -outsideFunds, "An insurer incorporated outside Singapore (5.2(c))");
        }
        step.AddStep("Surplus", "Surplus of the insurance funds and capital outside them", "Tier 1", S.SurplusBeforeAdjustments, "5.2(a)–(c)");
        step.AddStep("AdditionalTier1", "Add: Additional Tier 1 instruments", "Tier 1", S.AdditionalTier1, "Appendix 5B (SGRBC tab, AdditionalTier1Instruments)");
        step.AddStep("ReinsuranceAdjustment", "Less: reinsurance adjustment", "Tier 1", -S.ReinsuranceAdjustment, "Reinsurers' share × the Table 4H charge of the reinsurer, at most the share (Appendix 5E D)");
        step.AddStep("FinancialResourceAdjustment", "Less: financial resource adjustment", "Tier 1", -S.FinancialResourceAdjustment, "Related corporation exposures, charged assets, deferred tax, intangibles, credit enhancement, related equity, contingency reserves and others (Appendix 5E E)");
        step.AddStep("AssetConcentration", "Less: adjustment for asset concentration", "Tier 1", -S.AssetConcentrationAdjustment, S.AssetConcentrationSource);
        step.AddStep("Tier1", "Tier 1 capital", "Tier 1", S.Tier1, "5.2");
        step.AddStep("Cet1", "of which CET1 capital", "CET1", S.Cet1, "Tier 1 less Additional Tier 1 (5.6)");
        step.AddStep("Tier2", "Tier 2 capital", "Tier 2", S.Tier2, Incorporated ? "Appendix 5C (SGRBC tab, Tier2Instruments)" : "Not for an insurer incorporated outside Singapore (5.1(b)(ii))");
        // The explanation depends on whether the allowance was entered as an item or computed from
        // the liability rows.
        step.AddStep("NgbAllowance", "Add: allowance for provision for non-guaranteed benefits", string.Empty, S.NonGuaranteedBenefitsAllowance, _inputs.Item("NonGuaranteedBenefitsAllowance") is null ? "The lower of the participating liability less the minimum condition liability and the NGB plus PAD (Appendix 5E B)" : "SGRBC tab, NonGuaranteedBenefitsAllowance");
        step.AddStep("NegativeReserves", "Add: allowance for negative reserves", string.Empty, S.NegativeReserveAllowance, _inputs.Item("NegativeReserveAllowance") is null ? "Negative reserves of the HRGs remaining after the C1 shocks (Appendix 5E C)" : "SGRBC tab, NegativeReserveAllowance");
        step.AddStep("FinancialResources", "Financial resources", string.Empty, S.FinancialResources, "Tier 1 + Tier 2 + regulatory adjustment (5.1(b))");
    }

    /// <summary>An SGRBC tab amount that counts one way only: the item, not below zero.</summary>
    private double ResidualValue(string key) => Math.Max(0d, Item(key));
}
