/*
 * Builds the summary explanation's shared entries on the builder b, reading only the package,
 * factor book, context, inputs and results captured by the constructor. Each method records a
 * factor, an input or a derived value and returns the string the builder gives back, so callers
 * can chain these entries into later derivations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations
{
    public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
    {
        /// <summary>The steps of the summary explanation that several of its groups share.</summary>
        private sealed partial class Common(ExplanationBuilder b, SamCalculationPackage package, CanadaFactorBook book, ExplanationContext ctx,
            SamInputs inputs, List<SamLiabilityChargeResult> life, List<SamAssetChargeResult> lookThroughFunds)
        {
            /// <summary>
            /// Records the category's shock, then the holdings' and derivatives' loss sums. Without
            /// look-through funds the value is derived as MAX(0, holdings + derivatives), e.g. 120
            /// and −150 give 0. With funds it is kept as a plain input, because the per-fund
            /// look-through split is not available.
            /// </summary>
            internal string EquityCategoryCharge(string category, double value, string cell)
            {
                var key = "sam.eq." + category.ToLowerInvariant();
                var label = "Equity — " + category;
                Factor(b, key + ".shock", category + ": shock", package, SamFactors.EquityShock(book, category), Regulation.Sam.Equity, ExplanationFormat.Percent);
                // Collective investment schemes count alongside equity categories, but only when
                // their EquityCategory matches this category.
                var assets = package.Assets.Where(x => (SamItemCatalog.IsEquity(x.Category) || x.Category == "Collective investment scheme") && x.EquityCategory == category).ToList();
                // The 1e-12 test leaves out derivatives with no equity loss, so the count in the
                // note covers only contributing trades. Losses keep their sign, so shorts reduce
                // the sum.
                var derivatives = package.Derivatives.Where(x => Math.Abs(x.EquityLoss) > 1e-12 && DerivativeEquityCategory(ctx, x) == category).ToList();
                var part = b.Input(key + ".holdings", category + ": Σ of the holdings' equity losses", assets.Sum(x => x.EquityLoss), ExplanationFormat.Amount,
                    assets.Count == 0 ? "No holding in the category" : $"{assets.Count} holding(s) × ({Pc(FactorValue(package, SamFactors.EquityShock(book, category)))} + the symmetric adjustment) (Assets results)",
                    Regulation.Sam.Equity);
                var derivative = b.Input(key + ".derivatives", category + ": Σ of the equity derivatives' losses", derivatives.Sum(x => x.EquityLoss), ExplanationFormat.Amount,
                    derivatives.Count == 0 ? "No equity derivative in the category" : $"{derivatives.Count} derivative(s): delta × the shock (a short position offsets the holdings) (Trades results)",
                    Regulation.Sam.Equity);
                // Both branches attach the entry to the same single target cell.
                string[] cells = { cell };
                return lookThroughFunds.Count == 0
                    ? CanadaExplainerSupport.Derive(b, key, label, value, "MAX(0,{0}+{1})", new[] { part, derivative }, "Σ of the holdings' and the equity derivatives' losses, not below zero", label, ExplanationFormat.Amount, Regulation.Sam.Equity, cells)
                    : b.Input(key, label, value, ExplanationFormat.Amount,
                        "Σ of the holdings' and the equity derivatives' losses in the category plus the " + category + " equity of " + lookThroughFunds.Count + " look-through fund(s), not below zero (the look-through split is not kept by fund)",
                        Regulation.Sam.Equity, cells: cells);
            }

            /// <summary>
            /// Only the key is lowercased; the factor lookup uses the suffix as given, e.g. "IR"
            /// gives key sam.mkt.rho.ir but factor Market.Correlation.IR.
            /// </summary>
            internal string Correlation(string suffix, string label)
                => FactorByKey(b, "sam.mkt.rho." + suffix.ToLowerInvariant(), label, package, book, "Market.Correlation." + suffix, Regulation.Sam.MarketRisk, ExplanationFormat.Factor);

            /// <summary>
            /// The value comes from the caller and is not re-summed here. The note counts only
            /// blocks whose selected amount is above zero.
            /// </summary>
            internal string LifeTotal(string key, string label, double value, Func<SamLiabilityChargeResult, double> select, RegulationReference reference, string[] cells)
                => b.Input(key, label, value, ExplanationFormat.Amount,
                    life.Count == 0 ? "No life business: 0" : $"Σ over the {life.Count(x => select(x) > 0)} block(s) with an amount (Liabilities results; Life risks table)",
                    reference, cells: cells);

            /// <summary>
            /// The index i keeps keys distinct even if two lines share a name; the label is clipped
            /// to 60 characters.
            /// </summary>
            internal string NonLifeVolume(SamNonLifeLineResult x, int i)
                => b.Input($"sam.nl.v.{i}", CanadaExplainerSupport.Clip("V — " + x.Line, 60), x.Volume, ExplanationFormat.Amount, "Non-life lines table", Regulation.Sam.PremiumReserve);

            internal string NonLifeSigma(SamNonLifeLineResult x, int i)
                => b.Input($"sam.nl.s.{i}", CanadaExplainerSupport.Clip("σ — " + x.Line, 60), x.Sigma, ExplanationFormat.Percent,
                    "Non-life lines table", Regulation.Sam.NonLifeSigma, note: FactorsNote(package, new[] { "NonLife.Sigma." }, "the standard deviations"));

            // A SAM tab number the input sheet may leave blank: 0, and never below zero.
            internal string SamItem(string key, string label, string item, RegulationReference reference, IReadOnlyList<string>? cells = null)
            {
                // A missing item becomes 0, and a negative one is clamped, e.g. −5 gives 0.
                var value = Math.Max(0, inputs.Item(item) ?? 0);
                // The note tells a present item (matched by the double pattern) apart from an
                // absent one, which is shown as 0.
                return b.Input(key, label, value, ExplanationFormat.Amount,
                    inputs.Item(item) is double ? "SAM tab, Items, " + item + " (not below zero)" : "No " + item + " on the SAM tab: 0", reference, cells: cells);
            }
        }
    }
}
