/*
 * Builds the per-portfolio, per-fund and company-level capital results, in that order. The first
 * loop sets each portfolio's Diversified value, which the per-fund loop then sums, so the two
 * loops cannot be swapped. The per-fund loop sums insurance-fund operational terms, applies the
 * cap and decides whether the fund counts toward the TRR. The final block reads the fund rows just
 * added to _out.Funds to fill the summary S, including the minimum capital and financial resources
 * figures.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    private void CalculateOperationalAndTrr()
    {
        // These three factors, and the two growth factors, come from _book for the current run.
        double factor = SgRbcFactors.OperationalPremium(_book).Value,
               liability = SgRbcFactors.OperationalLiability(_book).Value,
               cap = SgRbcFactors.OperationalCap(_book).Value;

        // True when any prior-year premium is known for any liability; otherwise both growth
        // factors are zero.
        bool hasBalance = _priorPremium.Count > 0;

        // premium growth factors only apply when prior-year premiums are known
        double growth = hasBalance ? SgRbcFactors.OperationalGrowth(_book).Value : 0,
               growthFull = hasBalance ? SgRbcFactors.OperationalGrowthThreshold(_book).Value : 0;

        // portfolio results in the fixed portfolio order
        var portfolios = OrderedPortfolios().ToList();
        // Order numbers start at 1 and follow the ordered portfolio list.
        int n = 0;
        foreach (PortfolioState p in portfolios)
        {
            // Square-root combination of C1 and C2; for example, C1 = 3 and C2 = 4 give 5.
            p.Diversified = Math.Sqrt((p.C1 * p.C1) + (p.C2 * p.C2));
            // Counterparty and Miscellaneous are floored at zero only in the result row; p.C2 is
            // stored unchanged. Negative asset balance values add nothing, and "Other liability"
            // rows are left out of PolicyLiabilities.
            _out.Portfolios.Add(new SgRbcPortfolioResult
            {
                Order = ++n, Fund = p.Fund, Portfolio = p.Portfolio, IsMaPortfolio = p.IsMa,
                ScenarioGroup = p.ScenarioGroup, Direction = p.Up ? "Up" : "Down",
                LifeUndiversified = p.LifeUndiversified, LifeDiversified = p.LifeDiversified,
                Pad = p.Pad, PolicyLiabilityRisk = p.PolicyLiabilityRisk,
                GeneralExcludingAh = p.GeneralExcludingAh, GeneralAh = p.GeneralAh,
                C1 = p.C1, LifeGeneralDiversified = p.LifeGeneralDiversified,
                Equity = p.Equity, InterestRate = p.InterestRate,
                CreditSpread = p.CreditSpread, Property = p.Property,
                Currency = p.Currency, MarketUndiversified = p.MarketUndiversified,
                Market = p.Market, Counterparty = Math.Max(0, p.Counterparty),
                Miscellaneous = Math.Max(0, p.Miscellaneous), C2 = p.C2,
                Diversified = p.Diversified,
                Assets = _out.Assets.Where(x => x.Fund == p.Fund && x.Portfolio == p.Portfolio).Sum(x => Math.Max(0, x.BalanceSheetValue)),
                PolicyLiabilities = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.Fund == p.Fund && x.Portfolio == p.Portfolio).Sum(x => x.PolicyLiability),
                Note = p.Note
            });
        }

        // the operational risk component per fund
        n = 0;
        // GroupBy keeps first-appearance order, so funds follow the portfolio order and Order
        // numbers match it.
        foreach (IGrouping<string, PortfolioState> ft in portfolios.GroupBy(x => x.Fund, StringComparer.Ordinal))
        {
            string fund = ft.Key;
            // "Other liability" rows carry no premium or policy-liability inputs into the
            // operational formula.
            List<SgRbcLiabilityChargeResult> liabilities = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.Fund == fund).ToList();
            // insurance funds in catalogue order
            List<string> ifunds = liabilities.Select(x => x.InsuranceFund)
                          .Concat(_out.Assets.Where(x => x.Fund == fund).Select(x => x.InsuranceFund))
                          .Distinct(StringComparer.Ordinal)
                          .OrderBy(x => SgRbcItemCatalog.Funds.ToList().IndexOf(x))
                          .ToList();

            // Insurance funds missing from SgRbcItemCatalog.Funds get index -1 and so sort ahead
            // of catalogued ones.
            double sum = 0;
            var steps = new List<string>();
            foreach (string insuranceFund in ifunds)
            {
                var group = liabilities.Where(x => x.InsuranceFund == insuranceFund).ToList();
                // An insurance fund seen only on assets has no liability rows and adds no term.
                if (group.Count == 0)
                {
                    continue;
                }
                double gp1 = group.Sum(x => x.GrossPremium12m);
                // GP0 is null unless at least one liability in the group is in _priorPremium, and
                // a null GP0 drops the growth part.
                double? gp0 = group.Any(x => _priorPremium.Contains(x.LiabilityId))
                    ? group.Sum(x => x.GrossPremiumPrior12m)
                    : null;
                double gpl = group.Sum(x => x.GrossPolicyLiability);
                double term = SgRbcEngine.OperationalFormula(gp1, gp0, gpl, factor,
                                                             growth, growthFull, liability);
                sum += term;
                // Recomputes the premium side only for the note text. For example, factor 0.02,
                // GP1 120, GP0 100, growthFull 0.1 and growth 0.5 give 2.4 + max(0, 0.5 × (120 −
                // 100 − 10)) = 7.4.
                double basis = (factor * gp1) + (gp0.HasValue ? Math.Max(0, growth * (gp1 - gp0.Value - (growthFull * gp0.Value))) : 0);
                steps.Add($"{insuranceFund}: max({factor:P0} × GP1 {gp1:N0}" +
                          (gp0.HasValue ? $" + growth on GP0 {gp0.Value:N0}" : string.Empty) +
                          $" = {basis:N0}, {liability:P1} × gross policy liability {gpl:N0} = {liability * gpl:N0})");
            }

            // Uses the Diversified values set in the first loop.
            double sumDiversified = ft.Sum(x => x.Diversified);
            (double operational, bool capped) = SgRbcEngine.OperationalRisk(sum, sumDiversified, cap);
            // a fund held outside the insurance funds of an insurer that is
            // incorporated outside Singapore (5.2(c)) is still fund-level risk:
            // scheduled, but out of the TRR and the financial resources
            bool inCompany = fund != "Outside the insurance funds" || Incorporated;
            // The fund row's TRR is the diversified C1 and C2 plus operational risk, and it is
            // zeroed when the fund is outside the company.
            double row = sumDiversified + operational;
            var fr = new SgRbcFundResult
            {
                Order = ++n, Fund = fund, IsParticipating = SgRbcItemCatalog.IsParticipatingAdjustedFund(fund),
                InsuranceFunds = string.Join(", ", ifunds),
                Portfolios = ft.Count(), C1 = ft.Sum(x => x.C1), C2 = ft.Sum(x => x.C2),
                DiversifiedC1C2 = sumDiversified,
                OperationalRiskFormula = sum, OperationalRiskCap = cap * sumDiversified,
                OperationalRisk = operational, OperationalRiskCapped = capped,
                Trr = inCompany ? row : 0, InCompanyTrr = inCompany,
                Note = steps.Count > 0 ? "Operational risk: " + string.Join("; ", steps) +
                                          (capped ? $"; capped at {cap:P0} of the diversified C1 and C2 (4.4.2)." : ".") : string.Empty
            };
            if (!inCompany)
            {
                // Trim removes the leading space when the fund had no operational steps.
                fr.Note = (fr.Note + " Outside the insurance funds of an insurer incorporated outside Singapore: not in the TRR (4.1.5(b)).").Trim();
            }
            _out.Funds.Add(fr);
        }

        // ----- the TRR and the financial resources
        S.FundCount = _out.Funds.Count(x => x.Fund != "Outside the insurance funds");
        S.PortfolioCount = _out.Portfolios.Count;
        List<SgRbcFundResult> included = _out.Funds.Where(x => x.InCompanyTrr).ToList();
        // Adds the portfolio C1 and C2 only for funds included in the TRR.
        S.C1C2Undiversified = _out.Portfolios.Where(p => included.Any(f => f.Fund == p.Fund)).Sum(x => x.C1 + x.C2);
        S.C1C2Diversified = included.Sum(x => x.DiversifiedC1C2);
        S.OperationalRisk = included.Sum(x => x.OperationalRisk);
        // True if any included fund hit its operational cap.
        S.OperationalRiskCapped = included.Any(x => x.OperationalRiskCapped);
        S.TotalRiskRequirement = included.Sum(x => x.Trr);
        S.ParticipatingFundTrr = included.Where(x => x.IsParticipating).Sum(x => x.Trr);
        S.TrrExcludingParticipating = S.TotalRiskRequirement - S.ParticipatingFundTrr;

        // The minimum capital requirement is a share of the whole TRR, participating funds
        // included.
        S.MinimumCapitalRequirement = SgRbcFactors.MinimumCapitalShare(_book).Value * S.TotalRiskRequirement;
        // Scales the factor by _sgd rather than by any risk figure.
        S.MinimumFinancialResources = SgRbcFactors.MinimumFinancialResourcesSgd(_book).Value * _sgd;

        // Only an informational issue is raised, and only when an outside row actually exists.
        if (!Incorporated && _out.Funds.Any(x => x.Fund == "Outside the insurance funds"))
        {
            Issue("Information", "Settings", string.Empty, "IncorporatedInSingapore is FALSE: the rows outside the insurance funds are not in the TRR or the financial resources (4.1.5(b), 5.2(c)).");
        }
    }
}
