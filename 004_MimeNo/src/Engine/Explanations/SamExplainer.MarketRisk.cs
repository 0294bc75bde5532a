/*
 * Turns one SAM market risk result row into an explanation section. It records the row's order,
 * asset change and liability change as inputs, then builds steps that show how the row's
 * requirement was reached; the steps depend on the risk and sub-risk. A single switch picks either
 * a dedicated derivation (volatility items, equity price, type 1 default, the spread-and-default
 * total, concentration) or the general rule that the requirement is the fall in own funds. The
 * section ends with a "used" flag and a headline on whichever requirement step was built.
 * AssetSource and LiabilitySource supply the text that says where the asset and liability changes
 * come from.
 */
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;
using static MimeNo.Engine.Explanations.CanadaExplainerSupport;

namespace MimeNo.Engine.Explanations
{
    public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
    {
        /// <summary>
        /// Every branch of the switch below assigns requirementRef, because Headline needs it after
        /// the switch. Every step that yields the requirement gets the "Requirement" cell.
        /// </summary>
        private static ExplanationSection BuildMarketRisk(SamMarketRiskResult row, ExplanationContext ctx)
        {
            var pkg = Package(ctx);
            var s = pkg.Summary;
            var book = Book(ctx);
            var inputs = Inputs(ctx);
            var builder = NewBuilder(ctx);
            // Joins only the non-blank parts. For example, Risk "Currency", a blank SubRisk and
            // Scenario "Depreciation" give "Currency — Depreciation". The same text then labels
            // the summary and, clipped to 80 characters, the group.
            string subrisk = string.Join(" — ", new[] { row.Risk, row.SubRisk, row.Scenario }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            // Regulation reference shared by the asset, liability and general requirement steps.
            // An unrecognised risk falls back to the general market risk reference. Under "Spread
            // and default", any sub-risk not listed, including the aggregate "Spread and default"
            // row itself, falls back to the spread-and-default reference.
            RegulationReference source = row.Risk switch
            {
                "Interest rate" => row.SubRisk == "Volatility" ? Regulation.Sam.InterestVolatility
                    : Regulation.Sam.InterestShocks,
                "Equity" => row.SubRisk == "Volatility" ? Regulation.Sam.EquityVolatility
                    : Regulation.Sam.Equity,
                "Property" => Regulation.Sam.Property,
                "Spread and default" => row.SubRisk switch
                {
                    "Spread" => Regulation.Sam.Spread,
                    "Credit derivatives" => Regulation.Sam.CreditDerivatives,
                    "Default type 1" => Regulation.Sam.DefaultType1,
                    "Default type 2" => Regulation.Sam.DefaultType2,
                    "Default type 3" => Regulation.Sam.DefaultType3,
                    _ => Regulation.Sam.SpreadDefault
                },
                "Currency" => Regulation.Sam.Currency,
                "Concentration" => Regulation.Sam.Concentration,
                "Illiquidity premium" => Regulation.Sam.IlliquidityRisk,
                _ => Regulation.Sam.MarketRisk
            };

            builder.Summary($"SAM market risk, {subrisk}: {Amount(row.Requirement)}.");
            builder.Group(Clip(subrisk, 80), row.Note);

            builder.Input("sam.mr.order", "Row", row.Order, ExplanationFormat.Count,
                "Order of the market rows: sub-module by sub-module", Regulation.Sam.MarketRisk,
                cells: ["Order"]);

            // The returned references become {0} and {1} in the general requirement formula in the
            // default branch. Every row records both inputs, even when the source text says there
            // is no change.
            string assetRef = builder.Input("sam.mr.asset", "Change in the assets", row.AssetChange,
                ExplanationFormat.Amount, source: AssetSource(row), reference: source, cells: ["AssetChange"]);
            string liabilityRef = builder.Input("sam.mr.liability", "Change in the liabilities", row.LiabilityChange,
                ExplanationFormat.Amount, source: LiabilitySource(row), reference: source,
                cells: ["LiabilityChange"]);

            string requirementRef;
            // A single array is shared by all branches, so the Requirement cell always links to
            // the step that finally yields the requirement.
            string[] requirementSupport = { "Requirement" };
            // Guarded cases are tried in order, so an Equity row checks Volatility, then Price.
            // Interest rate rows other than Volatility, and every spread sub-risk except type 1
            // and the aggregate, drop to the default branch.
            switch (row.Risk)
            {
                case "Interest rate" when row.SubRisk == "Volatility":
                    // The value shown is row.Requirement. The item from the SAM tab appears only
                    // in the source text, or the text reports that the item is absent.
                    requirementRef = builder.Input("sam.mr.req", "Requirement", row.Requirement,
                        ExplanationFormat.Amount,
                        inputs.Item("InterestVolatilityRisk") is { } iv
                            ? $"SAM tab, Items, InterestVolatilityRisk ({Amount(iv)}, not below zero)"
                            : "No InterestVolatilityRisk on the SAM tab: 0", source, cells: requirementSupport);
                    break;
                case "Equity" when row.SubRisk == "Volatility":
                    requirementRef = builder.Input("sam.mr.req", "Requirement", row.Requirement,
                        ExplanationFormat.Amount,
                        inputs.Item("EquityVolatilityRisk") is { } ev
                            ? $"SAM tab, Items, EquityVolatilityRisk ({Amount(ev)}, not below zero)"
                            : "No EquityVolatilityRisk on the SAM tab: 0", source, cells: requirementSupport);
                    break;
                case "Equity" when row.SubRisk == "Price":
                    // The four category losses are recorded as separate inputs. Their references
                    // are handed to EquityPriceSteps, which builds the requirement from them.
                    List<string> categories =
                    [
                        builder.Input("sam.mr.eq.g", "Equity — Global", s.EquityGlobal, ExplanationFormat.Amount,
                            "Summary: the Global category's losses", Regulation.Sam.Equity),
                        builder.Input("sam.mr.eq.s", "Equity — SA", s.EquitySa, ExplanationFormat.Amount,
                            "Summary: the SA category's losses", Regulation.Sam.Equity),
                        builder.Input("sam.mr.eq.i", "Equity — Infrastructure", s.EquityInfrastructure,
                            ExplanationFormat.Amount, "Summary: the Infrastructure category's losses",
                            Regulation.Sam.Equity),
                        builder.Input("sam.mr.eq.o", "Equity — Other", s.EquityOther, ExplanationFormat.Amount,
                            "Summary: the Other category's losses", Regulation.Sam.Equity)
                    ];
                    requirementRef = EquityPriceSteps(builder, "sam.mr.eq.", categories, row.Requirement, pkg,
                        book, requirementSupport);
                    break;
                case "Spread and default" when row.SubRisk == "Default type 1":
                    requirementRef = Type1Steps(builder, "sam.mr.t1.", s, pkg, book, false, requirementSupport);
                    break;
                case "Spread and default" when row.SubRisk == "Spread and default":
                    string spreadRef = builder.Input("sam.mr.sd.spread", "Spread risk", s.SpreadRisk,
                        ExplanationFormat.Amount, "Spread row", Regulation.Sam.Spread);
                    string cdsRef = builder.Input("sam.mr.sd.cds", "Credit derivative spread risk",
                        s.CreditDerivativeSpread, ExplanationFormat.Amount,
                        "SAM tab, Items, CreditDerivativeSpreadRisk", Regulation.Sam.CreditDerivatives);
                    string t1Ref = builder.Input("sam.mr.sd.t1", "Type 1 default risk", s.DefaultType1,
                        ExplanationFormat.Amount, "Default type 1 row", Regulation.Sam.DefaultType1);
                    string t2Ref = builder.Input("sam.mr.sd.t2", "Type 2 default risk", s.DefaultType2,
                        ExplanationFormat.Amount, "Default type 2 row", Regulation.Sam.DefaultType2);
                    string t3Ref = builder.Input("sam.mr.sd.t3", "Type 3 default risk", s.DefaultType3,
                        ExplanationFormat.Amount, "Default type 3 row", Regulation.Sam.DefaultType3);
                    // The correlation factor is looked up only when both type 1 and type 2 are
                    // positive. Otherwise a zero input is recorded, so the cross term in the
                    // formula below drops out. For example, type 1 = 0, type 2 = 40 and type 3 =
                    // 10 give √(0 + 1600 + 0) + 10 = 50.
                    string rhoRef = s.DefaultType1 > 0 && s.DefaultType2 > 0
                        ? Factor(builder, "sam.mr.sd.rho", "Correlation type 1 – type 2 (CorrDef)", pkg,
                            SamFactors.Type1Type2Correlation(book), Regulation.Sam.SpreadDefault,
                            ExplanationFormat.Factor)
                        : builder.Input("sam.mr.sd.rho", "Correlation type 1 – type 2 (CorrDef)", 0d,
                            ExplanationFormat.Factor, "Type 1 or type 2 is zero: no correlation term",
                            Regulation.Sam.SpreadDefault);
                    // Placeholders follow the order of the reference list: {0} type 1, {1} type 2,
                    // {2} type 3, {3} the correlation. Each amount is floored at zero inside the
                    // formula.
                    string defaultRef = Derive(builder, "sam.mr.sd.default", "Default risk", s.DefaultRisk,
                        "SQRT(MAX(0,{0})^2+MAX(0,{1})^2+2*{3}*MAX(0,{0})*MAX(0,{1}))+MAX(0,{2})",
                        [t1Ref, t2Ref, t3Ref, rhoRef],
                        "√(type1² + 2 × 0.75 × type1 × type2 + type2²) + type3 (FSI 4.1 9.15)",
                        "Default risk", ExplanationFormat.Amount, Regulation.Sam.SpreadDefault);
                    // The spread-and-default requirement is the plain sum of the three parts, with
                    // no diversification between spread and default.
                    requirementRef = Derive(builder, "sam.mr.req", "Requirement", row.Requirement, "{0}+{1}+{2}",
                        [spreadRef, cdsRef, defaultRef],
                        "Spread + credit derivative spread + default (FSI 4.1 9.3)",
                        "Spread and default risk", ExplanationFormat.Amount, Regulation.Sam.SpreadDefault,
                        requirementSupport);
                    break;
                case "Concentration":
                    requirementRef = ConcentrationSteps(builder, "sam.mr.", s, pkg, requirementSupport);
                    break;
                default:
                    // Applies to Equity category rows such as the individual categories. Equity
                    // Volatility and Equity Price rows never reach here, because their cases above
                    // match first. The shock and symmetric adjustment steps are shown as context,
                    // and the requirement below still comes from the asset and liability changes.
                    if (row.Risk == "Equity" && SamItemCatalog.EquityTypes.Contains(row.SubRisk))
                    {
                        string shockRef = Factor(builder, "sam.mr.eq.shock", row.SubRisk + ": shock", pkg,
                            SamFactors.EquityShock(book, row.SubRisk), Regulation.Sam.Equity);
                        string adjustmentRef = builder.Input("sam.mr.eq.sa",
                            row.SubRisk + ": symmetric adjustment", SymmetricAdjustmentOf(s, row.SubRisk),
                            ExplanationFormat.Percent, "Summary: the symmetric adjustment of the category",
                            Regulation.Sam.SymmetricAdjustment);
                        // The total adds the looked-up shock step's value to the adjustment, using
                        // 0 if no step is found under shockRef. The returned reference is not
                        // kept, because the requirement formula does not use it.
                        Derive(builder, "sam.mr.eq.total",
                            row.SubRisk + ": shock with the symmetric adjustment",
                            (builder.Get(shockRef)?.Value ?? 0) + SymmetricAdjustmentOf(s, row.SubRisk),
                            "{0}+{1}", [shockRef, adjustmentRef],
                            "Shock + symmetric adjustment (FSI 4.1 6.11–6.12)",
                            "Shock with the symmetric adjustment", ExplanationFormat.Percent,
                            Regulation.Sam.Equity);
                    }
                    else if (row.Risk == "Property")
                        Factor(builder, "sam.mr.pr.shock", "Fall in property values", pkg,
                            SamFactors.PropertyShock(book), Regulation.Sam.Property);
                    else if (row.Risk == "Currency")
                        Factor(builder, "sam.mr.fx.shock",
                            row.Scenario == "Depreciation"
                                ? "Rise of the foreign currencies"
                                : "Fall of the foreign currencies",
                            pkg,
                            row.Scenario == "Depreciation"
                                ? SamFactors.CurrencyDepreciation(book)
                                : SamFactors.CurrencyAppreciation(book),
                            Regulation.Sam.Currency);
                    else if (row.Risk == "Illiquidity premium" && s.IlliquidityPremium > 0)
                        Factor(builder, "sam.mr.ip.fall", "Fall in the illiquidity premium", pkg,
                            SamFactors.IlliquidityFall(book), Regulation.Sam.IlliquidityRisk);

                    // {0} is the asset change and {1} the liability change. For example, assets
                    // falling 100 (−100) and liabilities falling 30 (−30) give max(0, −30 + 100) =
                    // 70. Assets rising 20 and liabilities rising 5 give max(0, −15) = 0. Factor
                    // notes are attached only to interest rate rows and the Spread sub-risk; other
                    // rows get an empty note.
                    requirementRef = Derive(builder, "sam.mr.req", "Requirement", row.Requirement,
                        "MAX(0,{1}-{0})", [assetRef, liabilityRef],
                        "The fall in own funds: max(0, liability change − asset change)",
                        "Requirement of the row", ExplanationFormat.Amount, source,
                        requirementSupport,
                        row.Risk == "Interest rate"
                            ? FactorsNote(pkg, ["Market.Interest.Up.", "Market.Interest.Down."],
                                "the interest rate shocks")
                            : row.SubRisk == "Spread"
                                ? FactorsNote(pkg, ["Market.Spread."], "the spread factors")
                                : string.Empty);
                    break;
            }

            // The explanation differs by risk: interest rate and currency rows are picked by the
            // larger loss across directions or scenarios, while other rows contribute their
            // sub-module requirement.
            builder.Text("sam.mr.used", "Used in the market risk", YesNo(row.Used),
                row.Risk is "Interest rate" or "Currency"
                    ? "The direction or scenario with the larger loss is used"
                    : "The sub-module requirement is used",
                Regulation.Sam.MarketRisk, cells: ["Used"]);
            Cover(builder, typeof(SamMarketRiskResult));
            // Points the headline at the requirement step chosen in the switch, whether that step
            // is an input or a derivation.
            builder.Headline(requirementRef);
            return builder.Build();
        }

        /// <summary>
        /// Returns descriptive text only; no values are computed. Arms are tried in order, so
        /// Equity Price matches before the general Equity arm. Equity Volatility, Default type 1,
        /// the spread-and-default aggregate, illiquidity premium and interest volatility rows reach
        /// the final arm. For Currency, the percentage in the text switches on whether the scenario
        /// is "Depreciation".
        /// </summary>
        private static string AssetSource(SamMarketRiskResult row)
        {
            return row.Risk switch
            {
                "Interest rate" when row.SubRisk == "Nominal level" =>
                    "Σ of the change in value of the assets (the share whose risk the insurer bears), derivatives and financing trades on the shocked nominal curve",
                "Interest rate" when row.SubRisk == "Real level" =>
                    "Σ of the change in value of the inflation-linked assets on the shocked real curve",
                "Equity" when row.SubRisk == "Price" => "−Σ of the four categories' losses (undiversified)",
                "Equity" when row.SubRisk != "Volatility" =>
                    "−the " + row.SubRisk + " category's losses (holdings, look-through funds and equity derivatives)",
                "Spread and default" when row.SubRisk == "Spread" => "−Σ of the holdings' spread losses",
                "Spread and default" when row.SubRisk == "Credit derivatives" => "−the CreditDerivativeSpreadRisk item",
                "Spread and default" when row.SubRisk == "Default type 2" => "−Σ of the type 2 losses",
                "Spread and default" when row.SubRisk == "Default type 3" => "−Σ of the type 3 losses",
                "Property" => "−Σ of the property losses",
                "Currency" => "Σ over the currencies of the change in own funds (" +
                              (row.Scenario == "Depreciation" ? "+50%" : "−30%") + " × the net position)",
                "Concentration" => "−Σ of the counterparties' Conc (undiversified)",
                _ => "No asset change in this row"
            };
        }

        /// <summary>
        /// Only the nominal and real interest rate levels and the illiquidity premium describe a
        /// liability change; every other row reports none.
        /// </summary>
        private static string LiabilitySource(SamMarketRiskResult row)
        {
            return row.Risk switch
            {
                "Interest rate" when row.SubRisk == "Nominal level" =>
                    "Σ of the change in the best estimates net of the ceded share and the other liabilities on the shocked nominal curve",
                "Interest rate" when row.SubRisk == "Real level" =>
                    "Σ of the change in the inflation-linked best estimates net of the ceded share on the shocked real curve",
                "Illiquidity premium" => "65% × the fall in the eligible best estimates the illiquidity premium gives",
                _ => "No liability change in this row"
            };
        }
    }
}
