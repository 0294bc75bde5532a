using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation	{
	// C1 — Insurance risk from general insurance (paragraph 2.19, Appendix 4A), by insurance
	// fund, portfolio and volatility category. The premium liability risk is charged on the
	// URR against the premium liability. The claim liability risk is charged on the claim
	// liabilities. Claim rows whose maximum loss is provided (paragraph 4.2.33) are left out.
	// An input total for the requirement replaces the modelled amounts.
	private void CalculateGeneralInsurance() {
		List<MimeNo.Models.SgRbcLiabilityChargeResult> risks = _out.Liabilities
			.Where(x => x.LiabilityKind != "Other liability" && x.Business == "General").ToList();
		double? generalRiskInput = _inputs.Item("GeneralInsuranceRiskRequirement");
		int leftOut = 0;
		if (risks.Any(x => x.Line == "Mortgage"))
			Issue("Information", "C1 general", string.Empty,
				"Mortgage insurance has no volatility category in Appendix 4A: it is placed in the high category (model assumption).");
		foreach (var fundGroup in risks.GroupBy(x => (x.InsuranceFund, x.Fund, x.Portfolio))
			.OrderBy(x => MimeNo.Models.SgRbcItemCatalog.Funds.ToList().IndexOf(x.Key.InsuranceFund))) {
			PortfolioState p = PortfolioOf(fundGroup.Key.Fund, fundGroup.Key.Portfolio);
			foreach (var category in fundGroup.GroupBy(x => x.VolatilityCategory)
				.OrderBy(x => MimeNo.Models.SgRbcItemCatalog.VolatilityCategories.ToList().IndexOf(x.Key))) {
				string bucket = category.Key;
				// The factors must exist for every category present; a missing one throws here.
				double premiumFactor = SgRbcFactors.PremiumLiabilityFactor(_book, bucket)!.Value;
				double claimFactor = SgRbcFactors.ClaimLiabilityFactor(_book, bucket)!.Value;
				List<MimeNo.Models.SgRbcLiabilityChargeResult> premiums = category.Where(x => x.Component == "Premium liability").ToList();
				var claims = category.Where(x => x.Component == "Claim liability" &&
					(!_liabilityLines.TryGetValue(x.LiabilityId, out var line) || !line.MaximumLossProvided.GetValueOrDefault())).ToList();
				// Worst-case collective URR and premium liability of the block (paragraph 4.2.29/4.2.30).
				double K = premiums.Sum(x => x.UnexpiredRiskReserve);
				double P = premiums.Sum(x => x.PremiumLiability);
				double C = claims.Sum(x => x.ClaimLiabilities);
				// Floored at zero: a premium liability above the factor-scaled URR gives no
				// charge, never a credit.
				double premiumRisk = Math.Max(0d, premiumFactor * K - P);
				// Only the margin of the factor above 1 is charged on the claim liabilities; a
				// factor at or below 1 gives zero.
				double claimRisk = Math.Max(0d, claimFactor * C - C);
				// Accident and health risk is separated (paragraph 4.2.35), deterministically
				// (paragraph 4.2.38), in proportion to the UPR and to the outstanding claim
				// liabilities — applied per component so nothing vanishes when either base is 0.
				double ahBase = premiums.Where(x => MimeNo.Models.SgRbcItemCatalog.IsAccidentAndHealth(x.Line)).Sum(x => x.UnexpiredRiskReserve);
				double ahClaim = claims.Where(x => MimeNo.Models.SgRbcItemCatalog.IsAccidentAndHealth(x.Line)).Sum(x => x.ClaimLiabilities);
				// Each part is split on its own base, so a zero URR or zero claim base drops only
				// that part. Example: premium risk 100 with A&H URR 30 of 120 gives 25; claim risk
				// 40 with A&H claims 10 of 80 gives 5; ah is 30.
				double ah = (K > 1e-9 ? premiumRisk * ahBase / K : 0d) + (C > 1e-9 ? claimRisk * ahClaim / C : 0d);
				p.GeneralAh += ah;
				p.GeneralExcludingAh += premiumRisk + claimRisk - ah;
				int unmodelled = category.Count(x => x.Component == "Claim liability") - claims.Count;
				_out.GeneralRisks.Add(new MimeNo.Models.SgRbcGeneralRiskResult {
					Order = ++leftOut,
					InsuranceFund = fundGroup.Key.InsuranceFund,
					Fund = p.Fund,
					Portfolio = p.Portfolio,
					VolatilityCategory = bucket,
					AccidentAndHealth = ah > 0d && Math.Abs(ah - premiumRisk - claimRisk) < 1e-9,
					Lines = string.Join(", ", category.Select(x => x.Line).Distinct()),
					UnexpiredRiskReserve = K,
					PremiumLiability = P,
					ClaimLiabilities = C,
					PremiumFactor = premiumFactor,
					ClaimFactor = claimFactor,
					PremiumRisk = premiumRisk,
					ClaimRisk = claimRisk,
					Blocks = category.Count(),
					Note = fundGroup.Key.InsuranceFund + ", Appendix 4A Table 2 (" + (MimeNo.Models.SgRbcItemCatalog.IsOffshoreFund(fundGroup.Key.InsuranceFund) ? "offshore" : "Singapore") + " insurance fund)" +
						(ah > 0d ? $"; accident and health {ah:N0}" : string.Empty) +
						(unmodelled > 0 ? $"; {unmodelled} claim row(s) with the maximum loss provided for left out (4.2.33)" : string.Empty)
				});
			}
		}
		S.PremiumLiabilityRisk = _out.GeneralRisks.Sum(x => x.PremiumRisk);
		S.ClaimLiabilityRisk = _out.GeneralRisks.Sum(x => x.ClaimRisk);
		S.GeneralRiskSource = risks.Count > 0
			? $"{risks.Count} general business block(s) in {_out.GeneralRisks.Count} fund and volatility category group(s)"
			: "No general business";
		if (generalRiskInput.HasValue) {
			// A negative input counts as zero.
			double total = Math.Max(0d, generalRiskInput.Value);
			double weight = _portfolios.Values.Sum(x => x.GeneralAh + x.GeneralExcludingAh);
			if (weight > 1e-9) {
				// The input is one number for the whole requirement; spread it over the funds
				// in proportion to the modelled charges, keeping each fund's accident and
				// health share (model assumption).
				foreach (PortfolioState p in _portfolios.Values) {
					double share = (p.GeneralAh + p.GeneralExcludingAh) / weight;
					// The A&H fraction is taken before either field is overwritten; reading them
					// after would mix the new and old amounts. A fund with no modelled charge gets
					// share 0 and keeps nothing.
					double ah = p.GeneralAh + p.GeneralExcludingAh > 1e-9 ? p.GeneralAh / (p.GeneralAh + p.GeneralExcludingAh) : 0d;
					// Example: total 500, a fund holding 200 of a 1000 weight with 50 A&H gets
					// share 0.2 and fraction 0.25, so 25 A&H and 75 other.
					p.GeneralAh = total * share * ah;
					p.GeneralExcludingAh = total * share * (1d - ah);
				}
			} else {
				// No general business to spread over — the input stands on its own (model assumption).
				Portfolio(_mainFund, "Rest of the fund").GeneralExcludingAh = total;
			}
			S.GeneralRiskSource = "SGRBC tab, GeneralInsuranceRiskRequirement" + (weight > 1e-9 ? ", spread over the funds by the modelled amounts" : string.Empty);
		}
		// Taken from the portfolios, not from the group rows, so an entered total replaces the
		// summed premium and claim risks here.
		S.GeneralInsuranceRisk = _portfolios.Values.Sum(x => x.GeneralAh + x.GeneralExcludingAh);
	}

	// The illiquidity premium (Appendix 3G): the input, or else the value by the valuation
	// date. Each participating and non-participating fund gets the IP times its corporate
	// debt weight.
	private void ResolveIlliquidityPremium() {
		double? ipInput = _inputs.Item("IlliquidityPremium");
		// A negative input counts as zero; without an input, the factor table must hold a value
		// for the valuation date.
		double ip = ipInput.HasValue ? Math.Max(0d, ipInput.Value) : SgRbcFactors.IlliquidityPremium(_book, _run.ValuationDate)!.Value;
		_ip = ip;
		S.IlliquidityPremium = _ip;
		// A single input weight applies to every fund; without it each fund's weight comes
		// from its own assets.
		double? corporateDebtWeight = _inputs.Item("IpCorporateDebtWeight");
		var allocation = new List<string>();
		foreach (string fund in new[] { "SIF — Participating", "SIF — Non-participating",
			"OIF — Participating", "OIF — Non-participating" }) {
			double weight;
			if (corporateDebtWeight.HasValue)
				weight = Math.Clamp(corporateDebtWeight.Value, 0d, 1d);
			else {
				// Corporate and qualifying infrastructure debt as a share of the fund's
				// non-unit assets, reinsurers' share excluded.
				var apportioned = _out.Assets.Where(x => x.InsuranceFund == fund && x.Category != "Reinsurers' share of policy liabilities")
					.ToList();
				// Only the non-unit part of each asset counts, and negative balances count as
				// zero, so the debt share stays within 0..1 when UnitReserveShare is within 0..1.
				double total = apportioned.Sum(x => Math.Max(0d, x.BalanceSheetValue) * (1d - x.UnitReserveShare));
				double debt = apportioned.Where(x => x.Category == "Corporate debt" || x.Category == "Qualifying infrastructure debt")
					.Sum(x => Math.Max(0d, x.BalanceSheetValue) * (1d - x.UnitReserveShare));
				// A fund with no such assets gets weight 0 and no IP.
				weight = total > 1e-9 ? debt / total : 0d;
			}
			// Every fund in the list gets an entry, even those with no profiles; the source text
			// lists only funds that have profiles.
			_fundIp[fund] = weight * _ip;
			// Example: weight 0.4 and IP 0.005 give a fund IP of 0.002, shown as 20 bp.
			if (_profiles.Values.Any(x => x.Fund == fund))
				allocation.Add($"{fund} {weight:P0} → {weight * _ip * 10000d:0.#} bp");
		}
		S.IlliquidityPremiumSource = (ipInput.HasValue
			? $"IP {_ip * 10000d:0} bp (SGRBC tab, IlliquidityPremium)"
			: $"IP {_ip * 10000d:0} bp for corporate debt (Appendix 3G paragraph 3, by the valuation date)")
			+ (allocation.Count > 0
				? "; fund-level IP = corporate debt weight × IP: " + string.Join(", ", allocation)
					+ (corporateDebtWeight.HasValue ? " (IpCorporateDebtWeight)"
						: " (the weight is the fund's corporate debt share of its assets — model assumption for the BRATEDOR central allocation)")
				: string.Empty)
			+ "; in full to the LLP, amortised to 10 bp over the 10 years after it (paragraphs 4–6)";
	}

	// The IP allocated to the fund of a liability row.
	private double FundIp(string insuranceFund) => _fundIp.TryGetValue(insuranceFund, out var value) ? value : 0d;

	// The Last Liquid Point of the currency's curve parameters (Appendix 3G paragraph 3);
	// 20 years where the currency has none.
	private static double Llp(string currency)
		=> SgRbcFactors.CurveParameters(currency) is { } curve ? curve.Item1 : 20d;

	// The spread of a liability row: its matching adjustment where given, else the fund's IP
	// at the term for an IP-eligible row, else none.
	private double LiabilitySpread(MimeNo.Models.SgRbcLiabilityChargeResult row, double term)
		=> row.MatchingAdjustment is { } adjustment ? adjustment
			: row.IpEligible
				? SgRbcFactors.IlliquidityPremiumAt(_book, FundIp(row.InsuranceFund), term, Llp(row.Currency))
				: 0d;
}
