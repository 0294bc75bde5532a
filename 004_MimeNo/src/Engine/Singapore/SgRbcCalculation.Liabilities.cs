/*
 * Turns each insurance liability in the run into a Singapore RBC liability row, then adds one row
 * per other liability. For insurance rows it merges the shared best estimate and duration with
 * per-row detail inputs and the liability's profile. It then resolves the portfolio and matching
 * adjustment, sets the PAD, reinsurer class and premiums, and calls RefreshPolicyLiability to
 * derive the policy liability figures. RefreshPolicyLiability reads _liabilityLines and
 * _liabilityInputs, so each liability is stored in _liabilityInputs before that call. Other
 * liabilities skip that step and carry their converted amount through every liability field.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    private void PrepareLiabilities()
    {
        // Results are indexed by id; a liability with no shared result gets a best estimate of 0.
        var liabilityResults = CanadaCommon.ById(_shared.Liabilities, x => x.Id);
        var padRate = _inputs.Item("PadRate");
        // Records whether the asset rows already include a reinsurers' share of policy
        // liabilities.
        _reinsurersShareRows = _out.Assets.Any(x => x.Category == "Reinsurers' share of policy liabilities");
        // Run-level fallback class: a value from 1 to 7 is rounded and used as a 1-based index,
        // e.g. 3.4 rounds to 3 and picks element 2; any other or missing value gives "Unrated".
        var longTermClass = _inputs.Item("ReinsurerClass") is >= 1 and <= 7
            ? SgRbcItemCatalog.LongTermClasses[(int)Math.Round(_inputs.Item("ReinsurerClass")!.Value) - 1]
            : "Unrated";
        var unclassified = 0;

        foreach (var liability in _run.Liabilities)
        {
            _liabilityLines.TryGetValue(liability.Id, out var detail);
            var p = _profiles[liability.Id];
            var fx = CanadaCommon.Fx(_run, liability.Currency);
            var bel = liabilityResults.TryGetValue(liability.Id, out var result) ? result.BaseBel : 0;
            // Duration is kept only when it is positive and finite; otherwise it stays null.
            double? durationYears = result is { PvWeightedDuration: > 0, PvWeightedDuration: var d } && double.IsFinite(d) ? d : null;
            var ceded = ReinsuranceAsset.Share(liability.InsuranceTerms);

            // 3.4 / 3.4.1: the portfolio is entered per row. General business cannot belong to an MA portfolio.
            var warnings = new List<string>();
            var portfolioRaw = SgRbcItemCatalog.NormalizePortfolio(detail?.MaPortfolio);
            // The portfolio is moved before placement and before the MA check, so such a row also
            // loses any matching adjustment it was given.
            if (SgRbcItemCatalog.IsMaPortfolio(portfolioRaw) && p.Business == "General")
            {
                warnings.Add("General business cannot be in an MA portfolio (3.4.1): placed in the rest of the fund.");
                Issue("Warning", "Matching adjustment", liability.Id, $"{liability.Id}: SGRBC_MaPortfolio on general business is ignored (the MA applies to life business only, 3.4.1).");
                portfolioRaw = "Rest of the fund";
            }
            var placed = Portfolio(p.Fund, portfolioRaw);

            // 3.4: SGRBC_MatchingAdjustment is accepted only in an MA portfolio.
            double? ma = null;
            // A missing or non-finite matching adjustment counts as not entered.
            if (detail?.MatchingAdjustment is { } maRaw && double.IsFinite(maRaw))
            {
                if (SgRbcItemCatalog.IsMaPortfolio(portfolioRaw)) ma = maRaw;
                else
                {
                    warnings.Add("SGRBC_MatchingAdjustment without SGRBC_MaPortfolio is not used.");
                    Issue("Warning", "Matching adjustment", liability.Id, $"{liability.Id}: SGRBC_MatchingAdjustment is entered without SGRBC_MaPortfolio, so it is not used (an MA belongs to an MA portfolio, 3.4).");
                }
            }
            else if (SgRbcItemCatalog.IsMaPortfolio(portfolioRaw))
            {
                // In an MA portfolio without a matching adjustment the row is discounted at the risk-free rate.
                warnings.Add("In an MA portfolio without SGRBC_MatchingAdjustment: discounted at the risk-free rate.");
            }

            var (ipOk, ip) = SgRbcClassifier.IpEligibility(liability, detail, p.Business, p.Fund, portfolioRaw);
            // NetBestEstimate is the best estimate less the ceded share, e.g. 1000 with 0.1 ceded
            // gives 900. IpEligible also requires that no matching adjustment is applied.
            var row = new SgRbcLiabilityChargeResult
            {
                LiabilityId = liability.Id, Name = liability.Name, LiabilityClass = liability.LiabilityClass, Currency = liability.Currency,
                InsuranceFund = p.Fund, Fund = placed.Fund, Portfolio = placed.Portfolio, Business = p.Business, Line = p.Line, Component = p.Component,
                MorbidityRisk = p.MorbidityRisk, ClassSource = p.Source, BestEstimate = bel,
                CededShare = ceded, PolicyBestEstimate = bel, NetBestEstimate = bel * (1 - ceded),
                LiabilityDuration = durationYears, MatchingAdjustment = ma,
                IpEligible = ipOk && ma == null, IpSource = ip,
                GroupBusiness = detail?.GroupBusiness ?? false,
            };
            if (p.Business == "General")
            {
                row.VolatilityCategory = SgRbcItemCatalog.VolatilityCategory(
                    row.Line, SgRbcItemCatalog.IsOffshoreFund(row.InsuranceFund),
                    SgRbcItemCatalog.NormalizeRiskDomicile(detail?.RiskDomicile));
            }

            // PAD precedence: an entered SGRBC_Pad is floored at 0 and converted by fx. Otherwise
            // PadRate is applied to the floored net best estimate without an fx step. Otherwise
            // the PAD is 0 and the row is counted for the summary message after the loop.
            if (detail?.Pad is { } padInput && double.IsFinite(padInput))
            {
                row.Pad = Math.Max(0, padInput) * fx;
                row.PadSource = "Liabilities tab, SGRBC_Pad";
            }
            else if (padRate is { } rate)
            {
                row.Pad = Math.Max(0, row.NetBestEstimate) * Math.Max(0, rate);
                row.PadSource = $"PadRate {rate:P2} × the net best estimate";
            }
            else
            {
                row.PadSource = "No SGRBC_Pad or PadRate: 0";
                unclassified++;
            }

            var reinsurerClass = SgRbcItemCatalog.NormalizeClass(detail?.ReinsurerClass, false);
            // A blank row-level class falls back to the run-level class.
            row.ReinsurerClass = reinsurerClass.Length > 0 ? reinsurerClass : longTermClass;

            // Premium precedence: the entered 12-month premium, then PolicyCount ×
            // PremiumPerPolicy for life or premium-liability rows; other rows are treated as claim
            // rows with no premium.
            if (detail?.GrossPremium12m is { } grossInput && double.IsFinite(grossInput))
            {
                row.GrossPremium12m = Math.Max(0, grossInput) * fx;
                row.PremiumSource = "Liabilities tab, SGRBC_GrossPremium12m";
            }
            else if (liability.InsuranceTerms is { } terms && (p.Business == "Life" || p.Component == "Premium liability"))
            {
                row.GrossPremium12m = Math.Max(0, terms.PolicyCount * terms.PremiumPerPolicy) * fx;
                row.PremiumSource = row.GrossPremium12m > 0
                    ? "PolicyCount × PremiumPerPolicy (gross; enter SGRBC_GrossPremium12m for the weighted premium of individual life business)"
                    : "No premium (enter SGRBC_GrossPremium12m)";
            }
            else row.PremiumSource = "Claim liability row: no premium (or SGRBC_GrossPremium12m)";
            if (detail?.GrossPremiumPrior12m is { } priorInput && double.IsFinite(priorInput))
            {
                row.GrossPremiumPrior12m = Math.Max(0, priorInput) * fx;
                // _priorPremium records which rows have an entered prior-year premium.
                _priorPremium.Add(liability.Id);
            }
            // This must happen before RefreshPolicyLiability, which looks the liability up here to
            // choose the fx rate.
            _liabilityInputs[liability.Id] = liability;
            if (warnings.Count > 0) row.CoverageNote = string.Join(" ", warnings);

            RefreshPolicyLiability(row);
            _out.Liabilities.Add(row);
        }

        // Issued once for all blocks with a zero PAD, not once per row.
        if (unclassified > 0) Issue("Information", "PAD", string.Empty, $"{unclassified} block(s) without SGRBC_Pad or PadRate: their provision for adverse deviation is 0 (regulation 20(1); general business at 75% sufficiency).");

        // Other liabilities take their fund from SGRBC_Fund through FundOf and are always placed
        // in the rest of the fund.
        foreach (var other in _run.OtherLiabilities)
        {
            _otherLines.TryGetValue(other.Id, out var detail);
            var fund = FundOf(detail?.Fund);
            var amount = other.Amount * CanadaCommon.Fx(_run, other.Currency);
            var placed = Portfolio(fund, "Rest of the fund");
            _out.Liabilities.Add(new SgRbcLiabilityChargeResult
            {
                LiabilityId = other.Id, Name = other.Name, LiabilityKind = "Other liability", LiabilityClass = other.Category,
                Currency = other.Currency, InsuranceFund = fund, Fund = placed.Fund, Portfolio = placed.Portfolio,
                ClassSource = detail?.Fund is { Length: > 0 } ? "Other Liabilities tab, SGRBC_Fund" : $"Other liability: {fund} (no SGRBC_Fund)",
                // Other liabilities: not part of the insurance risk components; exposed to the interest rate and FX risks.
                BestEstimate = amount, PolicyBestEstimate = amount, NetBestEstimate = amount, PolicyLiability = amount,
                Status = "Not applicable", CoverageNote = "Other liability: no insurance risk; in the interest rate and foreign currency mismatch risks.",
            });
        }
    }

    private void RefreshPolicyLiability(SgRbcLiabilityChargeResult row)
    {
        // Other-liability rows keep the values set when they were created.
        if (row.LiabilityKind == "Other liability") return;
        _liabilityLines.TryGetValue(row.LiabilityId, out var detail);
        // Uses the stored liability's currency when present, otherwise the row's own currency.
        var fx = _liabilityInputs.TryGetValue(row.LiabilityId, out var liability) ? CanadaCommon.Fx(_run, liability.Currency) : CanadaCommon.Fx(_run, row.Currency);
        // The claim base combines the net best estimate and the PAD, e.g. 900 + 50 = 950.
        var claimBase = row.NetBestEstimate + row.Pad;
        // A negative policy best estimate gives no reinsurers' share; a missing ceded share counts
        // as 0.
        row.ReinsurersShare = Math.Max(0, row.PolicyBestEstimate) * row.CededShare.GetValueOrDefault();

        if (row.Business == "General" && row.Component == "Premium liability")
        {
            // URR defaults to the floored claim base and UPR defaults to 0, so the premium
            // liability is the larger of the two. For example, UPR 100 and URR 80 give 100.
            row.UnexpiredRiskReserve = detail?.UnexpiredRiskReserve is { } urr && double.IsFinite(urr) ? Math.Max(0, urr) * fx : Math.Max(0, claimBase);
            row.UnearnedPremiumReserve = detail?.UnearnedPremiumReserve is { } upr && double.IsFinite(upr) ? Math.Max(0, upr) * fx : 0;
            row.PremiumLiability = Math.Max(row.UnearnedPremiumReserve, row.UnexpiredRiskReserve);
            row.PolicyLiability = row.PremiumLiability;
            row.GeneralSource = $"Premium liability = max(UPR {row.UnearnedPremiumReserve:N0}{(detail?.UnearnedPremiumReserve is null ? " (no SGRBC_UnearnedPremiumReserve)" : string.Empty)}, URR {row.UnexpiredRiskReserve:N0}{(detail?.UnexpiredRiskReserve is null ? " = net best estimate + PAD" : " from SGRBC_UnexpiredRiskReserve")}) (regulation 19(1)(a))";
        }
        else if (row.Business == "General")
        {
            // ClaimLiabilities is floored at 0, but PolicyLiability keeps the claim base even when
            // it is negative.
            row.ClaimLiabilities = Math.Max(0, claimBase);
            row.PolicyLiability = claimBase;
            row.GeneralSource = $"Claim liabilities = net best estimate + PAD {row.ClaimLiabilities:N0} (regulation 19(1)(b))";
        }
        else row.PolicyLiability = claimBase;

        // Without an entered gross figure, the gross policy liability is the policy liability plus
        // the reinsurers' share, floored at 0. For example, a best estimate of 1000 with 0.1 ceded
        // and a PAD of 50 gives 950 + 100 = 1050.
        row.GrossPolicyLiability = detail?.GrossPolicyLiability is { } gross && double.IsFinite(gross)
            ? Math.Max(0, gross) * fx
            : Math.Max(0, row.PolicyLiability + row.ReinsurersShare);
    }
}
