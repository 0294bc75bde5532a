/*
 * Builds the Solvency II market-risk explanation for one asset or fund holding. The figures are
 * read back from the calculation engine's per-item breakdown rows and result, not recomputed.
 * AssetSection runs the steps in a fixed order: classification, interest rate, spread, equity,
 * property, currency and concentration. Each step returns the builder key of its charge node, and
 * those keys feed the standalone market charge and the summary. Classification must run first,
 * because it registers the item value under ValueKey and the later loss, charge and percentage
 * steps reference that key. A fund with look-through exposures is explained through the charges of
 * its holdings plus a holdings table. For other items, the spread factor is rebuilt from the
 * snapshot's lookup chain when that chain's final stress matches the factor the calculation used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations
{
    /// <summary>
    /// The Solvency II explainer. Item charges are read back from the <see cref="SolvencyCalculationEngine"/> itself
    /// (its own breakdown rows and standalone market charge) and laid out step by step with their sources.
    /// </summary>
    public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
    {
        /// <summary>
        /// Builder key of the item value node. It is registered in AddAssetClassification and used
        /// as an input by the interest losses, the spread charge and every percentage step, so it
        /// must exist before those steps run.
        /// </summary>
        private const string ValueKey = "alvirio.item.value";
        /// <summary>
        /// Placeholders are {0} type 1 charge, {1} type 2 charge and {2} correlation. The MAX(0, …)
        /// keeps the square-root argument from going below zero.
        /// </summary>
        private const string EquityExpression = "SQRT(MAX(0,{0}^2+{1}^2+2*{2}*{0}*{1}))";
        private const string EquityFormula = "√(type 1² + type 2² + 2 × correlation × type 1 × type 2)";
        private const string RegimeCode = "ALVIRIO";
        /// <summary>
        /// In this code it is passed as the limit to Clip for spread-sum labels and lookup-chain
        /// labels.
        /// </summary>
        private const int MaxSumItems = 60;
        /// <summary>
        /// Caps the look-through holdings table. Longer lists are cut, and the table note then
        /// states how many holdings were shown.
        /// </summary>
        private const int MaxTableRows = 200;

        /// <summary>
        /// Source texts shown next to the stress parameters. Each names the scalar parameter and
        /// its default.
        /// </summary>
        private const string FxStressSource = "Scalar parameters: \"FxStress\" (default 25%)";
        private const string PropertyStressSource = "Scalar parameters: \"PropertyStress\" (default 25%)";
        private const string EquityStressSource = "Scalar parameters: \"EquityStress\" (default 39%) plus the symmetric adjustment";
        private const string Type2StressSource = "Scalar parameters: \"Type2EquityStress\" (default 49%) plus the symmetric adjustment, or the asset's type 2 stress override";
        private const string SymmetricAdjustmentSource = "Scalar parameters: \"EquitySymmetricAdjustment\" (default 0), bounded by \"EquitySymmetricAdjustmentCap\" (default ±10%)";
        private const string LteStressSource = "Scalar parameters: \"LongTermEquityStress\" (default 22%)";
        private const string CorrelationSource = "Scalar parameters: \"Type1Type2EquityCorrelation\" (default 0.75)";

        // =================================================================== asset section

        private static ExplanationSection AssetSection(AssetInput input, AssetResult result, ExplanationContext context)
        {
            // One row per sub-module, keyed by name ("Interest", "Spread", "Concentration", …) and
            // carrying Capital and, for interest, UpLoss and DownLoss. The explanation shows these
            // engine figures as the derived values.
            var rows = context.Engine.AssetScrBreakdown(context.Run, input, result);
            // Both conditions are needed. A fund with no look-through exposures is explained like
            // a directly held asset.
            bool fund = input.IsFund && result.LookThroughExposures.Count > 0;
            ExplanationBuilder b = NewBuilder(context);

            AddAssetClassification(b, input, result, fund);
            string interest = AddAssetInterest(b, result, rows, fund);
            AddShockedCurveSource(b, context, result.Currency, "alvirio.ir.curves");
            string spread = AddAssetSpread(b, input, result, rows, fund, context);
            string equity = AddAssetEquity(b, input, result, rows, fund, context);
            string property = AddAssetProperty(b, input, result, rows, fund, context);
            string currency = AddAssetCurrency(b, input, result, rows, fund, context);
            // Passes the engine's concentration capital together with the result cell names the
            // step may be linked to.
            string concentration = AddConcentration(b, result.Id, Capital(rows, "Concentration"), context, AssetConcentrationCells, ValueKey, new[] { "ScrConcentrationPercent", "ConcentrationPercent" }, null);

            b.Group("Standalone market charge", "The item's sub-module charges combined with the market correlation matrix (Art 164).");
            // Each pair gives a sub-module node and its index in the market correlation matrix:
            // interest 0, equity 1, property 2, spread 3, currency 4, concentration 5. Reordering
            // the pairs without their indices would mismatch the correlations. The engine's own
            // standalone figure is passed in as the derived value.
            string standalone = AddStandalone(b, "alvirio.market", context, result.BindingDirection,
                new[] { (interest, 0), (equity, 1), (property, 2), (spread, 3), (currency, 4), (concentration, 5) },
                context.Engine.StandaloneMarketScr(context.Run, rows, result.BindingDirection),
                AssetStandaloneCells);
            PercentStep(b, "alvirio.market.pct", "Standalone market charge as % of |value|", standalone, ValueKey, "value",
                ["ScrStandaloneMarketPercent", "StandaloneMarketPercent"]);

            AddQualifyingMortgageCounterparty(b, input, context);
            AddAssetIssues(b, input, result, fund);
            b.Headline(standalone);
            // A fund check comes before the securitisation check, so a securitisation held through
            // a fund is worded as a fund holding.
            string kind = fund ? "fund holding" : input.IsSecuritisation ? "securitisation position" : "asset";
            // A node without a value is shown as zero in the summary rather than being dropped
            // from the text.
            b.Summary($"Standalone Solvency II market charge of this {kind}: {Money(ValueOf(b, standalone) ?? 0)} {b.Currency} " +
                      $"(interest {Money(ValueOf(b, interest) ?? 0)}, spread {Money(ValueOf(b, spread) ?? 0)}, equity {Money(ValueOf(b, equity) ?? 0)}, " +
                      $"property {Money(ValueOf(b, property) ?? 0)}, currency {Money(ValueOf(b, currency) ?? 0)}, concentration {Money(ValueOf(b, concentration) ?? 0)}). " +
                      "Item charges are not added across holdings: the portfolio charge aggregates module totals.");
            return b.Build();
        }

        /// <summary>Display text for a credit quality step: CQS0 to CQS6, anything else is unrated.</summary>
        internal static string CqsText(int cqs)
        {
            // For example, 3 gives "CQS3", while -1 or 9 gives "Unrated".
            return cqs < 0 || cqs > 6 ? "Unrated" : "CQS" + cqs.ToString(Inv);
        }

        private static void AddAssetClassification(ExplanationBuilder b, AssetInput input, AssetResult result, bool fund)
        {
            b.Group("Item and classification", fund
                ? "A collective investment undertaking: its risks are charged on the look-through holdings (Art 84)."
                : "Classification used by the standard formula and the value that is stressed.");
            b.Text("alvirio.item.class", "Asset class", result.AssetClass, "Assets tab: asset class");
            // A missing CIC code is treated as blank, and a blank code is shown as "—".
            string cic = (input.EffectiveCicCode ?? string.Empty).Trim();
            string cicText = AssetRegulatoryCatalog.Description(cic);
            // If the catalog description already starts with "CIC ", it is shown without its
            // trailing full stop. Otherwise only "CIC " and the code are shown.
            b.Text("alvirio.item.cic", "CIC code", cic.Length == 0 ? "—"
                : cicText.StartsWith("CIC ", StringComparison.Ordinal) ? cicText.TrimEnd('.') : "CIC " + cic,
                "Assets tab: CIC code (or the default for the asset class)");
            // Funds show their look-through basis. Fixed-income assets and securitisations show
            // rating and credit quality step. Other assets show neither.
            if (fund)
            {
                b.Text("alvirio.item.lookthrough", "Look-through basis", Plain(result.LookThroughMode), "Funds tab: look-through mode", Regulation.Alvirio.LookThrough);
            }
            else if (InputCatalog.IsFixedIncomeAsset(input.AssetClass) || input.IsSecuritisation)
            {
                b.Text("alvirio.item.rating", "Solvency II rating", input.EffectiveAlvirioRating,
                    string.IsNullOrWhiteSpace(input.AlvirioRatingSource) ? "Assets tab: external ratings (second-best of three or more, more conservative of two)" : "Rating source: " + Plain(input.AlvirioRatingSource),
                    null,
                    input.IsSecuritisation ? "A securitisation position with a single available rating uses that rating, as any other exposure (Art 4)." : "");
                b.Text("alvirio.item.cqs", "Credit quality step", CqsText(input.EffectiveCqsValue),
                    input.AlvirioCqsOverride.HasValue ? "Assets tab: credit quality step override" : "The Solvency II rating mapped to its credit quality step (Art 4, ECAI mapping)");
            }
            // The common rating scale, written alongside rating and CQS, so a holding still shows its position on one
            // scale (AAA 0 … D 21).
            if (input.AlvirioRatingScoreDisplay is double displayScore)
            {
                // Both branches write the same key, so the score node always exists: either with a
                // value or marked not applicable.
                b.Input("alvirio.item.score", "Rating score", displayScore, ExplanationFormat.Number,
                    "Common rating scale (AAA = 0 … BBB− = 9, not rated = 9.5, D = 21) for rating " + input.EffectiveAlvirioRating, null,
                    null, "", null, new[] { "AlvirioRatingScoreDisplay" });
            }
            else
            {
                b.NotApplicable("alvirio.item.score", "Rating score", "Blank: shown only for fixed-income assets.", ExplanationFormat.Number, null, new[] { "AlvirioRatingScoreDisplay" });
            }
            if (fund)
            {
                // Only shown for funds. It is labelled display only and is not an input to any
                // derivation here.
                b.Input("alvirio.item.fundscore", "Look-through rating score", result.AlvirioRatingScore, ExplanationFormat.Number,
                    "Value-weighted rating score of the fund's fixed-income look-through holdings (display only)");
            }
            b.Input(ValueKey, "Value in reporting currency", result.BaseValue, ExplanationFormat.Amount,
                fund ? "Fund units × price × exchange rate (see the Valuation section)" : "Valuation: local value × exchange rate (see the Valuation section)", Regulation.Valuation.MarketValue);
        }

        private static string AddAssetInterest(ExplanationBuilder b, AssetResult result, IReadOnlyList<ItemScrComponentRow> rows, bool fund)
        {
            b.Group("Interest rate risk", "The asset is revalued with the upward and downward shocked risk-free curves; the charge is the larger loss (Art 165–167).");
            // This row may be absent. The up and down losses are then derived without an engine
            // value, and the charge falls back to result.InterestScr.
            var rate = rows.FirstOrDefault(r => r.Key == "Interest");
            string upValue;
            string downValue;
            // The shocked values of a fund are already sums in reporting currency. A direct asset
            // is built from its local shocked values times the exchange rate.
            if (fund)
            {
                upValue = b.Input("alvirio.ir.up", "Value after the upward shock", result.InterestUpValue, ExplanationFormat.Amount,
                    "Sum of the look-through holdings revalued with the upward shock", Regulation.Alvirio.InterestUp);
                downValue = b.Input("alvirio.ir.down", "Value after the downward shock", result.InterestDownValue, ExplanationFormat.Amount,
                    "Sum of the look-through holdings revalued with the downward shock", Regulation.Alvirio.InterestDown);
            }
            else
            {
                string currency = Code(result.Currency);
                string upLocal = b.Input("alvirio.ir.up.local", "Local value after the upward shock", result.LocalInterestUpValue, ExplanationFormat.Amount,
                    "Cashflows discounted on the upward-shocked curve at the solved spread (non-rate-sensitive assets keep their value)", Regulation.Alvirio.InterestUp, currency);
                string downLocal = b.Input("alvirio.ir.down.local", "Local value after the downward shock", result.LocalInterestDownValue, ExplanationFormat.Amount,
                    "Cashflows discounted on the downward-shocked curve at the solved spread", Regulation.Alvirio.InterestDown, currency);
                string fx = b.Input("alvirio.ir.fx", "Exchange rate to reporting currency", result.FxRateToBase, ExplanationFormat.Factor, FxSource(currency, b.Currency));
                upValue = Derive(b, "alvirio.ir.up", "Value after the upward shock", result.InterestUpValue, "{0}*{1}", new[] { upLocal, fx },
                    ExplanationFormat.Amount, "Local value × exchange rate", "Asset revalued with the upward shock", Regulation.Alvirio.InterestUp);
                downValue = Derive(b, "alvirio.ir.down", "Value after the downward shock", result.InterestDownValue, "{0}*{1}", new[] { downLocal, fx },
                    ExplanationFormat.Amount, "Local value × exchange rate", "Asset revalued with the downward shock", Regulation.Alvirio.InterestDown);
            }
            // Worked case: value 1000, up value 960 and down value 1020 give an up loss of 40 and
            // a down loss of 0. The charge MAX(40,0) is then 40.
            string upLoss = Derive(b, "alvirio.ir.uploss", "Loss under the upward shock", rate?.UpLoss, "MAX(0,{0}-{1})", new[] { ValueKey, upValue },
                ExplanationFormat.Amount, "Value − value after the shock, not below zero", "Interest up loss of this asset", Regulation.Alvirio.InterestUp, new[] { "ScrInterestUpLoss" });
            string downLoss = Derive(b, "alvirio.ir.downloss", "Loss under the downward shock", rate?.DownLoss, "MAX(0,{0}-{1})", new[] { ValueKey, downValue },
                ExplanationFormat.Amount, "Value − value after the shock, not below zero", "Interest down loss of this asset", Regulation.Alvirio.InterestDown, new[] { "ScrInterestDownLoss" });
            // The derived value is the engine's row capital when the row exists, otherwise the
            // result's interest charge.
            string charge = Derive(b, "alvirio.ir", "Interest rate charge", rate?.Capital ?? result.InterestScr, "MAX({0},{1})", new[] { upLoss, downLoss },
                ExplanationFormat.Amount, "Larger of the up and down losses", "Interest rate charge of this asset", Regulation.Alvirio.Interest, AssetInterestCells,
                "The " + DirectionWords(result.BindingDirection) + " shock binds. Item amount: the portfolio charge revalues all items together.");
            PercentStep(b, "alvirio.ir.pct", "Interest rate charge as % of |value|", charge, ValueKey, "value", ["ScrInterestPercent", "InterestPercent"]);
            b.GroupResult(charge);
            return charge;
        }

        private static string AddAssetSpread(ExplanationBuilder b, AssetInput input, AssetResult result, IReadOnlyList<ItemScrComponentRow> rows, bool fund, ExplanationContext context)
        {
            // The engine's spread capital. It is the charge shown for both funds and direct
            // assets, whatever the factor steps give.
            double rowCapital = Capital(rows, "Spread");
            if (fund)
            {
                b.Group("Spread risk", "Sum of the spread charges of the fund's look-through holdings (Art 84, Art 176).");
                b.Input("alvirio.sp.duration", "Spread duration (fund, display only)", result.SpreadRiskDuration, ExplanationFormat.Years,
                    "Value-weighted modified duration of the look-through fixed-income holdings, at least one year; each holding's charge uses its own duration", null, null, "", null, new[] { "ScrSpreadDuration" });
                // Holdings with a zero spread charge are left out of the summed list. Labels are
                // clipped to MaxSumItems.
                var items = result.LookThroughExposures.Where(x => Math.Abs(x.SpreadScr) > 0)
                    .Select(x => (Clip("Spread charge: " + ExposureName(x), MaxSumItems), x.SpreadScr)).ToList();
                AddExposureTable(b, result.LookThroughExposures, "Look-through holdings");
                string total = SumItems(b, "alvirio.sp", "Spread charge", rowCapital, items,
                    "Look-through holding: value × spread factor for its rating and duration", "Sum of the look-through spread charges", Regulation.Alvirio.SpreadBonds, AssetSpreadCells);
                PercentStep(b, "alvirio.sp.pct", "Spread charge as % of |value|", total, ValueKey, "value", ["ScrSpreadPercent", "SpreadPercent"]);
                b.GroupResult(total);
                return total;
            }
            bool securitisation = input.IsSecuritisation;
            // Securitisation wins. Otherwise, a non-positive spread stress together with a row
            // capital of exactly zero is cited as an exemption, and anything else is cited as bond
            // spread risk.
            var spreadRule = securitisation ? Regulation.Alvirio.SpreadSecuritisation
                : result.SpreadStress <= 0 && rowCapital == 0 ? Regulation.Alvirio.SpreadExemptions : Regulation.Alvirio.SpreadBonds;
            b.Group("Spread risk", securitisation
                ? "Value × spread factor for the securitisation type, credit quality step and duration (Art 178)."
                : "Value × spread factor for the treatment, credit quality step and modified duration (Art 176, Art 180).");
            b.Text("alvirio.sp.treatment", "Spread treatment", input.SpreadTreatment, "Assets tab: Solvency II spread treatment");
            // The source text follows the CQS origin in this order: a securitisation rating
            // sourced from deal tranches, then a manual override, then mapped ratings for
            // fixed-income model assets, then an entered CQS.
            b.Text("alvirio.sp.cqs", "Credit quality step", CqsText(input.EffectiveCqsValue),
                securitisation && (input.AlvirioRatingSource ?? string.Empty).StartsWith("Tranche", StringComparison.Ordinal)
                    ? "Securitisation deal tranches: the external assessment of the invested tranche (ExternalRatingAvailable and CQS; no usable rating on the asset row)"
                    : input.AlvirioCqsOverride.HasValue ? "Assets tab: credit quality step override"
                    : (SolvencyCalculationEngine.IsFixedIncomeModelAsset(input) ? "Assets tab: ratings mapped to credit quality steps" : "Assets tab: the credit quality step entered (CQS; 9 or blank is unrated)"));
            if (SolvencyCalculationEngine.IsFixedIncomeModelAsset(input))
            {
                // Matches exact source texts recorded by the calculation. Any other text,
                // including an empty one, is labelled as modified duration with its own source.
                var (durationName, durationSource) = result.SpreadDurationSource switch
                {
                    "Assets tab, SpreadDuration_Override" => ("Spread duration", "Assets tab: spread duration override (SpreadDuration_Override)"),
                    "Duration of the cash flows to maturity (floating rate: the modified duration override is its rate duration)"
                        => ("Spread duration", "Valuation analytics: modified duration of the cash flows to maturity (floating rate: the modified duration override is its duration to the next reset)"),
                    _ => ("Modified duration",
                        input.ModifiedDurationOverride.HasValue ? "Assets tab: modified duration override" : "Valuation analytics: modified duration of the cashflows"),
                };
                // When the calculation recorded a duration source, its spread duration is shown.
                // Otherwise the input modified duration, or the computed one, is shown.
                string md = b.Input("alvirio.sp.md", durationName, result.SpreadDurationSource.Length > 0 ? result.SpreadDuration : (input.ModifiedDuration ?? result.ModifiedDuration),
                    ExplanationFormat.Years, durationSource);
                // Floor of one year. For example, 0.4 becomes 1 and 5.2 stays 5.2.
                Derive(b, "alvirio.sp.duration", "Spread duration", result.SpreadRiskDuration, "MAX(1,{0})", new[] { md }, ExplanationFormat.Years,
                    durationName + ", at least one year", "Spread duration used by the spread factor table", spreadRule, new[] { "ScrSpreadDuration" });
            }
            else
            {
                // Assets outside the fixed-income model take their spread duration from maturity
                // instead of modified duration.
                string maturity = b.Input("alvirio.sp.maturity", "Maturity", input.MaturityYears, ExplanationFormat.Years, "Assets tab: maturity (years)");
                Derive(b, "alvirio.sp.duration", "Spread duration", result.SpreadRiskDuration, "MAX(1,{0})", new[] { maturity }, ExplanationFormat.Years,
                    "Maturity, at least one year", "Spread duration used by the spread factor table", spreadRule, new[] { "ScrSpreadDuration" });
            }
            // The recorded lookup chain is tried first. A null result means the factor is shown as
            // a single input with its table rule.
            string spreadFactor = AddSpreadWorkpaper(b, result, context, spreadRule);
            if (spreadFactor is null)
            {
                spreadFactor = b.Input("alvirio.sp.factor", "Spread factor", result.SpreadStress, ExplanationFormat.Percent,
                    "Spread factor table (Regulatory parameters → Solvency II → Spread tables) for the treatment, CQS and spread duration: " + Plain(result.SpreadRule), spreadRule);
            }
            // Example: value 1000 × spread factor 4.5% gives 45. The node's value is rowCapital,
            // the engine's figure.
            string charge = Derive(b, "alvirio.sp", "Spread charge", rowCapital, "{0}*{1}", new[] { ValueKey, spreadFactor },
                ExplanationFormat.Amount, "Value × spread factor", "Spread charge of this asset", Regulation.Alvirio.Spread, AssetSpreadCells);
            PercentStep(b, "alvirio.sp.pct", "Spread charge as % of |value|", charge, ValueKey, "value", ["ScrSpreadPercent", "SpreadPercent"]);
            b.GroupResult(charge);
            return charge;
        }

        /// <summary>
        /// Copies the step chain of the spread factor lookup and returns the node for the value the calculation read
        /// back. <c>null</c> when the snapshot has no matching chain, in which case the caller falls
        /// back to the cell value with its source.
        /// </summary>
        private static string AddSpreadWorkpaper(ExplanationBuilder b, AssetResult result, ExplanationContext context, RegulationReference reference)
        {
            // The snapshot may be missing, in which case the chain is treated as absent.
            var steps = context.Snapshot?.AlvirioSpreadWorkpaper;
            // Bail out when there is no chain, no "Stress" output, or no numeric value on that
            // output node. Also bail out when the value differs from the factor used by more than
            // 1e-12, so the shown chain never disagrees with the result.
            if (steps is null || steps.Nodes.Count == 0 || !steps.Outputs.TryGetValue("Stress", out string output)
                || steps.Nodes.FirstOrDefault(x => x.Id == output)?.NativeValue is not double stress
                || Math.Abs(stress - result.SpreadStress) > 1e-12)
            {
                return null;
            }
            // Nodes without an expression are copied as inputs. Nodes with one are copied as steps
            // that keep their expression and input ids, so the chain's references stay intact.
            var work = new CalculationWorkpaper();
            foreach (var node in steps.Nodes)
            {
                string label = SpreadLookupLabel(node.Label, context.Run.Regime);
                string source = Plain(node.Source);
                if (node.Expression is null)
                {
                    work.Input(label, node.NativeValue, node.Unit, source);
                }
                else
                {
                    work.Step(label, node.NativeValue, node.Expression, node.Inputs.ToArray(), node.Unit, source);
                }
            }
            // AddTo maps chain node ids to builder keys under the "alvirio.sp.lookup." prefix.
            // Looking up the output id gives the key of the final factor node.
            return WorkpaperSteps.AddTo(b, work, "alvirio.sp.lookup.", reference)
                .TryGetValue(output, out string value) ? value : null;
        }

        /// <summary>Regulation-specific labels for the lookup chain; unrecognised labels are shown as recorded.</summary>
        private static string SpreadLookupLabel(string label, Regime regime)
        {
            // Only labels that start with the regime name and " / " are parsed into a table id and
            // field. The others fall through to the fixed phrases below.
            string text = (label ?? string.Empty).Trim();
            string prefix = regime.ToString() + " / ";
            if (text.StartsWith(prefix, StringComparison.Ordinal))
            {
                string rest = text.Substring(prefix.Length);
                // Using the last " / CQS " skips earlier path parts. Substring(cqs + 3) drops the
                // leading " / " so the text starts at "CQS". Without a match, the whole remainder
                // is used.
                var cqs = rest.LastIndexOf(" / CQS ", StringComparison.Ordinal);
                string cqsText = cqs >= 0 ? rest.Substring(cqs + 3) : rest;
                // The space search starts at index 4 to step over the space inside "CQS n". For
                // example, "ALVIRIO / Bonds / CQS 2 band from" gives rest "Bonds / CQS 2 band from"
                // and cqsText "CQS 2 band from". The first space at or after index 4 sits after
                // "2", which gives tableId "CQS 2" and detail "band from". Texts of four
                // characters or fewer have no detail.
                int space = cqsText.Length > 4 ? cqsText.IndexOf(' ', 4) : -1;
                // Without a space, the whole text becomes the table id and the detail is empty, so
                // the field falls to Plain of an empty string.
                string tableId = space > 0 ? cqsText.Substring(0, space) : cqsText;
                string detail = space > 0 ? cqsText.Substring(space + 1) : string.Empty;
                // Known detail phrases are replaced with reader wording. Any other detail goes
                // through Plain unchanged in meaning.
                string field = detail switch
                {
                    "selected CQS" => "table row credit quality step",
                    "band from" => "duration band from",
                    "band to" => "duration band to",
                    "upper band is unbounded" => "duration band has no upper limit",
                    "A" => "table factor A",
                    "B" => "table factor B per year",
                    "anchor" => "table duration anchor",
                    "cap" => "table cap",
                    "A + B × (duration - anchor)" => "A + B × (duration − anchor)",
                    "bounded stress" => "spread factor from the table",
                    _ => Plain(detail),
                };
                // For example, "CQS 2" and "band from" give "CQS 2: duration band from", clipped
                // to MaxSumItems.
                return Clip(tableId + ": " + field, MaxSumItems);
            }
            if (text.StartsWith("Supplied spread-risk duration", StringComparison.Ordinal))
            {
                return "Spread duration supplied to the table lookup";
            }
            // A chain that found no table row is labelled as a zero factor. Any other label is
            // shown as recorded, clipped.
            return text.StartsWith("No matching regulatory row", StringComparison.Ordinal)
                ? "No matching table row: factor zero"
                : Clip(Plain(text), MaxSumItems);
        }

        private static string ExposureName(FundLookThroughExposure e)
        {
            // The reference id alone when the name is blank, otherwise the id, a space and the
            // name, both trimmed.
            return string.IsNullOrWhiteSpace(e.ReferenceName) ? e.ReferenceId.Trim() : e.ReferenceId.Trim() + " " + e.ReferenceName.Trim();
        }

        private static void AddExposureTable(ExplanationBuilder b, List<FundLookThroughExposure> exposures, string title)
        {
            // No table is added for an empty list, so the caller needs no check of its own.
            if (exposures.Count == 0)
            {
                return;
            }
            string ccy = b.Currency;
            // The twelve columns must match the twelve values passed to TableRow, in the same
            // order.
            b.Table(new ExplanationTable
            {
                Title = title,
                Columns = new[]
                {
                    new ExplanationTableColumn("Holding", ExplanationFormat.Text),
                    new ExplanationTableColumn("Class", ExplanationFormat.Text),
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Weight", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Value", ExplanationFormat.Amount, ccy),
                    new ExplanationTableColumn("Interest up loss", ExplanationFormat.Amount, ccy),
                    new ExplanationTableColumn("Interest down loss", ExplanationFormat.Amount, ccy),
                    new ExplanationTableColumn("Spread", ExplanationFormat.Amount, ccy),
                    new ExplanationTableColumn("Equity", ExplanationFormat.Amount, ccy),
                    new ExplanationTableColumn("Property", ExplanationFormat.Amount, ccy),
                    new ExplanationTableColumn("Currency (gross)", ExplanationFormat.Amount, ccy),
                    new ExplanationTableColumn("Standalone market", ExplanationFormat.Amount, ccy)
                },
                Rows = exposures.Take(MaxTableRows).Select(e => TableRow(
                    ExposureName(e), e.AssetClass, Code(e.Currency), e.Weight, e.BaseValue, e.InterestUpLoss, e.InterestDownLoss,
                    e.SpreadScr, e.EquityScr, e.PropertyScr, e.FxScrGross, e.StandaloneMarketScr)).ToList(),
                Note = exposures.Count > MaxTableRows ? $"The first {MaxTableRows} of {exposures.Count} holdings are shown." : "Each holding's value is the fund value × its weight."
            });
        }
    }
}
