/*
 * Computes the equity, property, spread-and-default and currency parts of market risk, writing
 * each figure into S and one MarketRow per sub-risk. Equity adds per-category losses from assets,
 * collective investment schemes and derivatives, floors each at zero, correlates them through a
 * uniform matrix and then pairs price with volatility. Spread and default gather type 1 LGDs from
 * assets, derivatives, securities financing transactions and, without reinsurance rows, reinsured
 * liability blocks, group them by counterparty, and combine type 1 with the type 2 and type 3
 * losses. Currency nets per-currency positions and keeps the worse of a depreciation and an
 * appreciation shock. Liability Type1Lgd and _out.CurrencyPositions are written as side effects.
 */
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

// Market risk (equity, property, spread and default, currency) of the SAM solvency capital
// requirement. Sign language: shocks are <c>NetChange</c> (impact on own funds), negative = loss.

internal sealed partial class SamCalculation
{
	private void CalculateEquity()
	{
		// Sums one category's EquityLoss over equity assets and collective investment scheme
		// assets, plus the per-category amounts in _cisEquity and _derivativeEquity; a category
		// missing from either dictionary adds 0.
		double Category(string cat)
			=> _out.Assets.Where(x => SamItemCatalog.IsEquity(x.Category) && x.EquityCategory == cat).Sum(x => x.EquityLoss)
			+ _cisEquity.GetValueOrDefault(cat)
			+ _out.Assets.Where(x => x.Category == "Collective investment scheme" && x.EquityCategory == cat).Sum(x => x.EquityLoss)
			+ _derivativeEquity.GetValueOrDefault(cat);

		// Each category is floored at zero on its own, so a net gain in one category never offsets
		// losses in another.
		S.EquityGlobal = Math.Max(0, Category("Global"));
		S.EquitySa = Math.Max(0, Category("SA"));
		S.EquityInfrastructure = Math.Max(0, Category("Infrastructure"));
		S.EquityOther = Math.Max(0, Category("Other"));
		var corr = SamFactors.EquityCategoryCorrelation(_book).Value;
		var matrix = new double[4, 4];
		// Ones on the diagonal and the single book correlation everywhere else, e.g. 0.75 links
		// every pair of categories at 0.75.
		for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) matrix[r, c] = r == c ? 1 : corr;
		var cats = new[] { S.EquityGlobal, S.EquitySa, S.EquityInfrastructure, S.EquityOther };
		// The plain sum is kept only for the price row, where it shows beside the diversified
		// figure.
		S.EquityPriceUndiversified = cats.Sum();
		S.EquityPrice = SamFactors.Aggregate(cats, matrix);
		S.EquityVolatility = Math.Max(0, Item("EquityVolatilityRisk"));
		// When there is no volatility charge the correlation passed is 0 and the book value is not
		// read.
		S.EquityRisk = SamFactors.Pair(S.EquityPrice, S.EquityVolatility,
			S.EquityVolatility > 0 ? SamFactors.EquityPriceVolatilityCorrelation(_book).Value : 0);

		// Each category row reports the loss as a negative net change and the same amount as its
		// requirement.
		foreach (var (name, value) in new[] { ("Global", S.EquityGlobal), ("SA", S.EquitySa), ("Infrastructure", S.EquityInfrastructure), ("Other", S.EquityOther) })
			MarketRow("Equity", name, string.Empty, -value, 0, value, true, $"{name}: {EquityShockOf(name):P1} including the symmetric adjustment (FSI 4.1 6.11–6.12)");
		MarketRow("Equity", "Price", string.Empty, -S.EquityPriceUndiversified, 0, S.EquityPrice, true, $"The four categories at {corr:0.00} (FSI 4.1 6.9)");
		MarketRow("Equity", "Volatility", string.Empty, 0, 0, S.EquityVolatility, true, $"SAM tab, EquityVolatilityRisk (implied volatilities + 15 points, FSI 4.1 6.17)");

		// Property: the assets' property losses together.
		S.PropertyRisk = Math.Max(0, _out.Assets.Sum(x => x.PropertyLoss));
		// The summed property losses are floored at zero, so an aggregate gain yields no charge.
		MarketRow("Property", string.Empty, string.Empty, -S.PropertyRisk, 0, S.PropertyRisk, true, "25% fall in property values (FSI 4.1 7.5)");
	}

	// Each distinct type 1 counterparty's LGD carries the probability of default of the
	// steps its exposures sit at; a counterparty with exposures at several steps takes the
	// LGD-weighted average over its total (ss 9.19).
	private List<(string Counterparty, double WeightedPd, double Lgd, int RawStep)> Type1Counterparties(IEnumerable<(string Counterparty, int Step, double Lgd)> exposures)
		=> exposures.Where(x => x.Lgd > 0).GroupBy(x => x.Counterparty, StringComparer.OrdinalIgnoreCase).Select(g =>
		{
			// Only positive LGDs pass the filter, so total is positive and the division below is
			// defined.
			var total = g.Sum(x => x.Lgd);
			// Example: LGD 100 at a step with PD 0.001 and LGD 300 at PD 0.005 give (0.1 + 1.5) /
			// 400 = 0.004.
			var weightedPd = g.Sum(x => x.Lgd * SamFactors.Pd(_book, x.Step).Value) / total;
			// RawStep is the step of the counterparty's largest LGD; on a tie the first such
			// exposure in input order wins.
			return (g.Key, weightedPd, total, g.OrderByDescending(x => x.Lgd).First().Step);
		}).ToList();

	private void CalculateSpreadDefault()
	{
		// The credit derivative item is floored at zero, while the summed spread losses on the
		// next line are not.
		var creditDerivative = Math.Max(0, Item("CreditDerivativeSpreadRisk"));
		S.SpreadRisk = _out.Assets.Sum(x => x.SpreadLoss);
		S.CreditDerivativeSpread = creditDerivative;

		// Type 1 exposures: assets with an LGD, derivative LGDs, SFT LGDs, reinsurance LGDs.
		var exposures = new List<(string, int, double)>();
		// An exposure with no counterparty name falls back to its own id, so it forms a
		// counterparty of its own.
		foreach (var x in _out.Assets.Where(a => a.DefaultType == "Type 1" && a.Type1Lgd > 0))
			exposures.Add((string.IsNullOrWhiteSpace(x.Counterparty) ? x.AssetId : x.Counterparty, x.Step, x.Type1Lgd));
		foreach (var x in _out.Derivatives.Where(d => d.Type1Lgd > 0))
			exposures.Add((string.IsNullOrWhiteSpace(x.Counterparty) ? x.DerivativeId : x.Counterparty, x.Step, x.Type1Lgd));
		foreach (var x in _out.SecuritiesFinancingTransactions.Where(s => s.Type1Lgd > 0))
			exposures.Add((string.IsNullOrWhiteSpace(x.Counterparty) ? x.TransactionId : x.Counterparty, x.Step, x.Type1Lgd));
		// Reinsurance: the reinsurance LGD factor on the reinsurers' share of each block other than
		// other liabilities, the blocks reinsured at one step taken as one counterparty. A block
		// without a reinsurer step gets no LGD but is reported.
		if (!_reinsuranceRows)
		{
			// The factor is only read when some liability has a reinsurers' share.
			var factor = _out.Liabilities.Any(l => l.ReinsurersShare > 0) ? SamFactors.ReinsuranceLgd(_book).Value : 0;
			var blocksWithoutProbability = 0;
			foreach (var l in _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.ReinsurersShare > 0))
			{
				// A step below 1 means no reinsurer step; the block is counted for the warning and
				// gets no LGD.
				if (l.ReinsurerStep < 1) { blocksWithoutProbability++; continue; }
				// The LGD is written back onto the liability row as well as added to the
				// exposures.
				l.Type1Lgd = factor * l.ReinsurersShare;
				// The name depends only on the step, so all blocks reinsured at one step group
				// into one counterparty.
				exposures.Add(("Reinsurers at " + SamItemCatalog.StepDisplay(l.ReinsurerStep), l.ReinsurerStep, l.Type1Lgd));
				Note(l, $"Reinsurers' share {l.ReinsurersShare:N0}: type 1 LGD {factor:P0} = {l.Type1Lgd:N0} at {SamItemCatalog.StepDisplay(l.ReinsurerStep)}, with the other blocks reinsured at that step as one counterparty (model assumption).");
			}
			if (blocksWithoutProbability > 0)
				Issue("Warning", "Default", string.Empty, $"{blocksWithoutProbability} reinsured block(s) without SAM_ReinsurerCqs or the ReinsurerCqs item: their reinsurers' share is not in the type 1 default risk (or enter Reinsurance asset rows).");
		}

		var counterparties = Type1Counterparties(exposures);
		var type1Lgd = counterparties.Sum(x => x.Lgd);
		if (counterparties.Count > 0)
		{
			var variance = SamFactors.Type1Variance(counterparties.Select(x => (x.WeightedPd, x.Lgd)));
			S.Type1Lgd = type1Lgd;
			S.Type1StandardDeviation = Math.Sqrt(variance);
			// With no counterparties these type 1 fields keep whatever values they already had.
			S.DefaultType1 = SamEngine.Type1Requirement(type1Lgd, variance, SamFactors.Type1Multiplier(_book).Value);
		}
		// Counts counterparties with an exposure whose own step PD differs from the weighted PD,
		// i.e. exposures at steps with different probabilities; this only feeds the row text.
		var blended = counterparties.Count(c => exposures.Any(e => string.Equals(e.Item1, c.Counterparty, StringComparison.OrdinalIgnoreCase) && e.Item3 > 0
			&& Math.Abs(SamFactors.Pd(_book, e.Item2).Value - c.WeightedPd) > 1e-15));

		S.DefaultType2 = _out.Assets.Where(x => x.DefaultType == "Type 2").Sum(x => x.DefaultLoss);
		S.DefaultType3 = _out.Assets.Where(x => x.DefaultType == "Type 3").Sum(x => x.DefaultLoss);
		// The book correlation is used only when both type 1 and type 2 are positive; otherwise
		// 0.75 is passed.
		var correlation = S.DefaultType1 > 0 && S.DefaultType2 > 0 ? SamFactors.Type1Type2Correlation(_book).Value : 0.75;
		S.DefaultRisk = SamEngine.AggregateDefault(S.DefaultType1, S.DefaultType2, S.DefaultType3, correlation);
		// Spread and credit derivative spread are added linearly on top of the aggregated default
		// risk.
		S.SpreadDefaultRisk = S.SpreadRisk + creditDerivative + S.DefaultRisk;

		MarketRow("Spread and default", "Spread", string.Empty, -S.SpreadRisk, 0, S.SpreadRisk, true, "Σ MV × factor × LGD_adj of the interest-bearing instruments (FSI 4.1 9.12, Attachment 4)");
		if (creditDerivative > 0)
			MarketRow("Spread and default", "Credit derivatives", string.Empty, -creditDerivative, 0, creditDerivative, true, "SAM tab, CreditDerivativeSpreadRisk (FSI 4.1 9.14, Attachment 4 Part E)");
		MarketRow("Spread and default", "Default type 1", string.Empty, 0, 0, S.DefaultType1, true, counterparties.Count > 0 ? $"min(Σ LGD {type1Lgd:N0}, 3 × √V {3 * S.Type1StandardDeviation:N0}) over {counterparties.Count} counterparty(ies)" + (blended > 0 ? $"; {blended} with exposures at several steps take their LGD-weighted probability of default (FSI 4.1 9.19)" : string.Empty) : "No type 1 exposures");
		MarketRow("Spread and default", "Default type 2", string.Empty, -S.DefaultType2, 0, S.DefaultType2, true, "15% of the receivables, 90% if due from intermediaries for more than three months (FSI 4.1 9.26)");
		MarketRow("Spread and default", "Default type 3", string.Empty, -S.DefaultType3, 0, S.DefaultType3, true, "Cash and short-term deposits at banks × the factor of the bank's step (FSI 4.1 9.27–9.28)");
		MarketRow("Spread and default", "Spread and default", string.Empty, 0, 0, S.SpreadDefaultRisk, true, "Spread + √(type1² + 1.5 type1 type2 + type2²) + type3 (FSI 4.1 9.3, 9.15)");
	}

	// Currency positions per currency: the shareholders' part of the assets (funds looked
	// through), the liabilities outside own funds and investment categories 1 and 2, the
	// derivatives' currency exposures and the securities financing transactions.
	private void CalculateCurrency()
	{
		// Assets, liabilities and derivative exposures per currency, keyed case-insensitively.
		var positions = new Dictionary<string, (double Assets, double Liabilities, double Derivatives)>(StringComparer.OrdinalIgnoreCase);
		void Add(string currency, double assets, double liabilities, double derivatives)
		{
			// A currency not yet seen starts from a zero triple.
			var current = positions.GetValueOrDefault(currency);
			positions[currency] = (current.Assets + assets, current.Liabilities + liabilities, current.Derivatives + derivatives);
		}

		// Source assets by id, used to reach each asset's look-through exposures.
		var assetsById = Canada.CanadaCommon.ById(_shared.Assets, x => x.Id);
		var reinsuredBlocks = _out.Liabilities.Any(x => x.LiabilityKind != "Other liability" && x.ReinsurersShare > 0);

		foreach (var asset in _out.Assets)
		{
			var shareholderShare = 1 - asset.PolicyholderShare;
			// Fully policyholder-owned assets and intangible assets add no currency position.
			if (shareholderShare <= 0 || asset.Category == "Intangible asset") continue;
			// Reinsurance asset rows are skipped whenever some non-other liability block has a
			// reinsurers' share.
			if (reinsuredBlocks && asset.Category == "Reinsurance asset") continue;
			if (assetsById.TryGetValue(asset.AssetId, out var source) && source.LookThroughExposures.Count > 0)
			{
				var total = source.LookThroughExposures.Sum(x => x.BaseValue);
				// Rescales the look-through values to the balance sheet value: total 200, balance
				// sheet 100 and a USD exposure of 50 give 25 before the shareholder share; a
				// near-zero total makes the fund contribute nothing.
				var scale = Math.Abs(total) > 1e-9 ? asset.BalanceSheetValue / total : 0;
				foreach (var exposure in source.LookThroughExposures)
					Add(exposure.Currency, exposure.BaseValue * scale * shareholderShare, 0, 0);
				continue;
			}
			Add(asset.Currency, asset.BalanceSheetValue * shareholderShare, 0, 0);
		}

		foreach (var liability in _out.Liabilities)
		{
			// Liabilities with an own funds tier and non-other liabilities in investment
			// categories 1 or 2 are left out of the positions.
			if (liability.OwnFundsTier.Length > 0) continue;
			if (liability.LiabilityKind != "Other liability" && liability.InvestmentCategory is 1 or 2) continue;
			Add(liability.Currency, 0, liability.NetBestEstimate + liability.IlliquidityAdjustment, 0);
		}

		foreach (var derivative in _shared.Derivatives)
			foreach (var exposure in derivative.CurrencyExposures)
				Add(exposure.Currency, 0, 0, exposure.BaseCurrencyExposure);

		foreach (var transaction in _shared.SecuritiesFinancingTransactions)
		{
			// A positive transaction value counts as an asset, a negative one as a liability with
			// its sign flipped.
			if (transaction.BaseValue >= 0) Add(transaction.Currency, transaction.BaseValue, 0, 0);
			else Add(transaction.Currency, 0, -transaction.BaseValue, 0);
		}

		var depreciation = SamFactors.CurrencyDepreciation(_book).Value;
		// Without positions the appreciation factor is not read; 0.3 is then passed but no
		// currency rows exist to use it.
		var appreciation = positions.Count > 0 ? SamFactors.CurrencyAppreciation(_book).Value : 0.3;
		// Ordinal key order makes the output order of currency rows deterministic.
		foreach (var (currency, position) in positions.OrderBy(x => x.Key, StringComparer.Ordinal))
		{
			var net = position.Assets - position.Liabilities + position.Derivatives;
			// Positions in the home currency (the rand unless HomeCurrency says otherwise) carry no
			// currency shock.
			if (string.Equals(currency.Trim(), _home, StringComparison.OrdinalIgnoreCase)) continue;
			// Only positions that are zero in net, assets and liabilities together are dropped; a
			// zero net with offsetting assets and liabilities still gets a row.
			if (Math.Abs(net) < 1e-9 && Math.Abs(position.Assets) < 1e-9 && Math.Abs(position.Liabilities) < 1e-9) continue;
			// Example: net 1,000 with factors 0.4 and 0.3 gives a depreciation change of +400 and
			// an appreciation change of −300.
			_out.CurrencyPositions.Add(new SamCurrencyPositionResult
			{
				Currency = currency,
				Assets = position.Assets,
				Liabilities = position.Liabilities,
				Derivatives = position.Derivatives,
				NetPosition = net,
				DepreciationChange = depreciation * net,
				AppreciationChange = -appreciation * net,
			});
		}

		var up = _out.CurrencyPositions.Sum(p => p.DepreciationChange);
		var down = _out.CurrencyPositions.Sum(p => p.AppreciationChange);
		// A negative summed change is a loss, so each direction's charge is its negated sum
		// floored at zero.
		S.CurrencyUp = Math.Max(0, -up);
		S.CurrencyDown = Math.Max(0, -down);
		S.CurrencyRisk = Math.Max(S.CurrencyUp, S.CurrencyDown);
		// Ties, including both charges being zero, go to depreciation.
		S.CurrencyDirection = S.CurrencyUp >= S.CurrencyDown ? "Depreciation" : "Appreciation";
		if (S.CurrencyRisk <= 0) S.CurrencyDirection = "Depreciation";
		// The long and short totals are only used in the depreciation row's text.
		var longPositions = _out.CurrencyPositions.Where(p => p.NetPosition > 0).Sum(p => p.NetPosition);
		var shortPositions = _out.CurrencyPositions.Where(p => p.NetPosition < 0).Sum(p => p.NetPosition);
		// The flag argument marks whichever direction drives the currency requirement.
		MarketRow("Currency", string.Empty, "Depreciation", up, 0, S.CurrencyUp, S.CurrencyDirection == "Depreciation", $"Foreign currencies +{depreciation:P0} against the rand on the net positions (long {longPositions:N0}, short {shortPositions:N0})");
		MarketRow("Currency", string.Empty, "Appreciation", down, 0, S.CurrencyDown, S.CurrencyDirection == "Appreciation", $"Foreign currencies −{appreciation:P0} against the rand");
	}
}
