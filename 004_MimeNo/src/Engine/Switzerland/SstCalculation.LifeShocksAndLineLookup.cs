using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;
using MimeNo.Models;
namespace MimeNo.Engine.Switzerland;
/// <summary>
/// The SST aggregation: the modelled liabilities are scaled, the Life factors shocked,
/// non-life lines given their payout patterns and ceded reinsurance charged for credit risk.
/// Pure computation over in-memory inputs.
/// </summary>
internal sealed partial class SstCalculation
{
	/// <summary>The life factors' totals over all blocks of one run: the modelled changes in RTK, the
	/// block counts, the run-off drivers and the running order of the block rows.</summary>
	private sealed class LifeRun
	{
		internal SstCalculation calculation = null!;
		internal int order;
		internal double[] modelled = [];
		internal int[] blocks = [];
		internal double[][] drivers = [];
	}

	/// <summary>One life block: its unshocked projection, the valuation scale and the conversion to
	/// millions of the SST currency, from which each shock's change in RTK is measured.</summary>
	private sealed partial class LifeBlockShocks
	{
		internal LifeRun lifeRun = null!;
		internal LiabilityInput l = null!;
		internal LicatModelKind kind;
		internal bool participating;
		internal string rowCurrency = "CHF";
		internal SstLifeProjection baseline = null!;
		internal double scale;
		internal double fx;

		/// <summary>The change in RTK under a shock, in millions of the SST currency: the present value
		/// of the unshocked outflows less that of the shocked ones (a rise in the outflows is a loss).</summary>
		internal double ShockChange(SstLifeShock shock, out double shockedPv)
		{
			var shocked = SstLifeModel.Project(lifeRun.calculation._run, l, kind, shock, t => lifeRun.calculation.ModelDf(rowCurrency, t), participating);
			shockedPv = shocked.PresentValue;
			return (baseline.PresentValue - shockedPv) * fx;
		}
	}

	private sealed partial class LifeBlockShocks
	{
		internal void AddShockRow(int factor, string shockText, SstLifeShock shock, bool adverseOnly)
		{
			double change = ShockChange(shock, out var shockedPv);
			// With adverseOnly, only a negative change counts; a favourable shock is still
			// recorded but contributes zero.
			bool counted = !adverseOnly || change < 0.0;
			double countedChange = (counted ? change : 0.0);
			lifeRun.calculation._out.LifeBlocks.Add(new SstLifeBlockResult
			{
				Order = ++lifeRun.order,
				LiabilityId = l.Id,
				Factor = LifeFactorNames[factor],
				Shock = shockText,
				BasePresentValue = baseline.PresentValue * scale * lifeRun.calculation.RepPer(l.Currency),
				ShockedPresentValue = shockedPv * scale * lifeRun.calculation.RepPer(l.Currency),
				ChangeInRtk = lifeRun.calculation.Rep(change),
				Counted = counted && Math.Abs(change) > 0.0,
				Note = (counted ? string.Empty : "Favourable: not counted (MortalityAdverseOnly, template Life!D7:D8)")
			});
			// A zero change leaves totals, block counts and drivers untouched, so a factor with no
			// counted shock keeps a zero block count.
			if (Math.Abs(countedChange) > 0.0)
			{
				lifeRun.modelled[factor] += countedChange;
				lifeRun.blocks[factor]++;
				double[] driver = factor switch
				{
					0 => baseline.CapitalAtRisk, 
					1 => baseline.AnnuityPayments, 
					2 => baseline.DisabilityRiskPremium, 
					3 => baseline.DisabilityClaims, 
					4 => baseline.Expenses, 
					7 => baseline.Expenses, 
					_ => baseline.Surrenders, 
				};
				// Only the first 50 years of the driver are accumulated; a longer driver array is
				// truncated and a shorter one adds to the first Length years only.
				for (int i = 0; i < Math.Min(50, driver.Length); i++)
				{
					lifeRun.drivers[factor][i] += driver[i] * fx;
				}
			}
		}
		internal bool IsCountedRow(MimeNo.Models.SstLifeBlockResult x)
		{ return x.LiabilityId == l.Id && x.Counted;}
	}
	private sealed class NonLifeLineLookup
	{
		internal Dictionary<string, SstNonLifeLineData> lines;
		internal SstCalculation calculation;
		internal SstNonLifeLineData DataFor(string name)
		{
			string key = MimeNo.Models.SstItemCatalog.NonLifeLineCode(name);
			if (!lines.TryGetValue(key, out var value))
			{
				double[] cyPattern = SstCalibration.NonLifePattern(key);
				double[] urrPattern = new double[50];
				// The unexpired-risk pattern is the current-year pattern shifted one year later,
				// so year 0 stays zero. This assumes the calibrated pattern has at least 49
				// entries.
				for (int i = 1; i < 50; i++)
				{
					urrPattern[i] = cyPattern[i - 1];
				}
				value = new SstNonLifeLineData
				{
					Code = key,
					Name = name,
					CyPattern = cyPattern,
					UrrPattern = urrPattern
				};
				// Cached by line code, so two names mapping to one code share the first name's
				// data.
				lines[key] = value;
			}
			return value;
		}
		internal double SstDiscountFactor(int t)
		{return calculation.Df(calculation._sst, t);}
		internal double CededCreditRisk(LiabilityProfile x)
		{return calculation._model.Num("param_creditRiskFactor") * SstFactors.CorporateRiskWeight(calculation._book, calculation.ReinsurerClass(x)) * x.CededPv;}
	}
	private sealed class LargeLossDeviation
	{
		internal double largeMean;
		/// <summary>
		/// Negated deviation from largeMean: with largeMean 10, x = 12 gives -2.
		/// </summary>
		internal double NegatedDeviation(double x)
		{return -(x - largeMean);}
	}
	[StructLayout(LayoutKind.Auto)]
	private struct NameCapture
	{public string name;}
}
